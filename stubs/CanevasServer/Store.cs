// Replacement for the Canevas REST server: its data, kept in memory for the life of the process.
using System.Security.Cryptography;

namespace CanevasServer;

public sealed class User
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public required string Username { get; init; }
    public required string Email { get; init; }
    public required string DisplayName { get; init; }
    public byte[] Salt { get; set; } = [];
    public byte[] Hash { get; set; } = [];
    public (string Code, DateTime Expires)? ResetCode { get; set; }
    public Dictionary<string, Canvas> Canvases { get; } = new();
    public Dictionary<string, CustomQuestion> Questions { get; } = new();
    public string Categories { get; set; } = "";
}

public sealed class Canvas
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Data { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed record CustomQuestion(string Id, string Text, int Section, int Competence, string CompetenceName, string Family);

public sealed record Revision(int Version, string Title, string Content, DateTime CreatedAt, string Author, string Note);

public sealed class Guide
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public int Position { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public int Version { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string UpdatedBy { get; set; } = "";
    public bool Deleted { get; set; }
    public DateTime DeletedAt { get; set; }
    public string DeletedBy { get; set; } = "";
    public List<Revision> Revisions { get; } = new();

    /// <summary>A new version: title and text replaced, the previous ones kept in the history.</summary>
    public void Write(string title, string content, string author, string note)
    {
        Version++;
        Title = title;
        Content = content;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = author;
        Revisions.Add(new Revision(Version, title, content, UpdatedAt, author, note));
    }

    public object Info => new { id = Id, position = Position, title = Title, content = Content, version = Version, updatedAt = UpdatedAt, updatedBy = UpdatedBy };
}

/// <summary>Everything the server knows; one lock guards it all.</summary>
public sealed class Store(IEnumerable<string> editors)
{
    public object Gate { get; } = new();
    /// <summary>The usernames that may edit the shared guides.</summary>
    public HashSet<string> Editors { get; } = new(editors, StringComparer.OrdinalIgnoreCase);

    /// <summary>What /api/version announces; clients below the minimum get 426.</summary>
    public string MinimumClientVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Message { get; set; } = "";

    public object VersionInfo => new { serverVersion = Server.ServerVersion, minimumClientVersion = MinimumClientVersion, downloadUrl = DownloadUrl, message = Message };
    public List<User> Users { get; } = new();
    public Dictionary<string, User> Sessions { get; } = new();
    public List<Guide> Guides { get; } = new();
    public Dictionary<string, byte[]> Images { get; } = new();

    public static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public static void SetPassword(User user, string password)
    {
        user.Salt = RandomNumberGenerator.GetBytes(16);
        user.Hash = HashPassword(password, user.Salt);
    }

    public static bool CheckPassword(User user, string password) =>
        CryptographicOperations.FixedTimeEquals(HashPassword(password ?? "", user.Salt), user.Hash);

    public User? Find(string usernameOrEmail)
    {
        var key = (usernameOrEmail ?? "").Trim();
        return Users.FirstOrDefault(u => string.Equals(u.Username, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Email, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A new random session token for the user.</summary>
    public string OpenSession(User user)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Sessions[token] = user;
        return token;
    }

    public void CloseSessions(User user)
    {
        foreach (var token in Sessions.Where(s => s.Value == user).Select(s => s.Key).ToList()) Sessions.Remove(token);
    }
}
