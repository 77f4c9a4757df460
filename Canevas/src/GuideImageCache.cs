using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// The guides' images, as seen by the user: an in-memory cache keyed by image id. Fetching one the cache doesn't
/// hold asks once and replays every waiter.
/// </summary>
public static class GuideImageCache
{
    /// <summary>
    /// Only successful decodes are stored, so a texture found here is never null and Get returning
    /// null means not cached yet or failed.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Textures = new();
    static readonly Dictionary<string, List<Action<Texture2D>>> Pending = new();
    /// <summary>
    /// An id stays here until a later fetch or Put succeeds; Fetch still retries a failed id
    /// because it only checks Textures and Pending.
    /// </summary>
    static readonly HashSet<string> Failed = new();

    // Null while the bytes are still in flight, or the fetch failed — the caller decides which.
    public static Texture2D Get(string id) => Textures.TryGetValue(id, out Texture2D texture) ? texture : null;

    public static bool HasFailed(string id) => Failed.Contains(id);

    /// <summary>Records an image the user just uploaded, so a guide pasted and edited isn't downloaded back.</summary>
    public static void Put(string id, Image image)
    {
        Textures[id] = ImageTexture.CreateFromImage(image);
        // An upload supersedes an earlier failed download, so the error note stops showing on the
        // next render.
        Failed.Remove(id);
    }

    /// <summary>Fetches an image by its id and hands the texture back — immediately when cached.</summary>
    public static void Fetch(string id, Action<Texture2D> onDone)
    {
        if (Textures.TryGetValue(id, out Texture2D cached)) { onDone(cached); return; }

        // Many fragments can reference the same image (a comparison column, a re-rendered card): one request, one
        // response, and every waiter is replayed instead of downloading the same bytes again.
        if (Pending.TryGetValue(id, out List<Action<Texture2D>> waiters)) { waiters.Add(onDone); return; }
        // The first caller's callback opens the list, and only that caller starts the request.
        Pending[id] = new List<Action<Texture2D>> { onDone };

        ApiClient.Instance.GetGuideImage(id, (code, bytes) =>
        {
            // Any non-200 code or undecodable body counts as a failure, and waiters then receive
            // null.
            Image image = code == 200 ? Decode(bytes) : null;
            Texture2D texture = image == null ? null : ImageTexture.CreateFromImage(image);
            if (texture != null)
            {
                Textures[id] = texture;
                Failed.Remove(id);
            }
            else
            {
                Failed.Add(id);
            }
            // The entry is removed before replaying so a waiter that calls Fetch again starts
            // clean instead of joining a list already being drained.
            List<Action<Texture2D>> done = Pending[id];
            Pending.Remove(id);
            foreach (Action<Texture2D> waiter in done) waiter(texture);
        });
    }

    /// <summary>Decodes bytes to an image, sniffing the format from its leading bytes.</summary>
    public static Image Decode(byte[] bytes)
    {
        // Twelve bytes is the shortest input the WebP check can read, since it looks at bytes 8
        // and 9.
        if (bytes == null || bytes.Length < 12) return null;
        Image image = new();
        Error error;
        if (bytes[0] == 0x89 && bytes[1] == 'P') error = image.LoadPngFromBuffer(bytes);
        else if (bytes[0] == 0xFF && bytes[1] == 0xD8) error = image.LoadJpgFromBuffer(bytes);
        else if (bytes[0] == 'R' && bytes[1] == 'I' && bytes[8] == 'W' && bytes[9] == 'E') error = image.LoadWebpFromBuffer(bytes);
        else return null;
        // A buffer that loads without error but yields no pixels is still treated as a failure.
        return error == Error.Ok && !image.IsEmpty() ? image : null;
    }
}
