// Replacement for the Canevas REST server: the calls of the client (accounts, canvases, questions,
// competence categories, shared guides), each answered as the client's code expects.
using System.Security.Cryptography;
using Canevas.Core;

namespace CanevasServer;

public sealed record LoginBody(string? UsernameOrEmail, string? Password);
public sealed record RegisterBody(string? Username, string? Email, string? Password, string? DisplayName);
public sealed record ResetBody(string? UsernameOrEmail, string? Code, string? NewPassword);
public sealed record ChangePasswordBody(string? CurrentPassword, string? NewPassword);
public sealed record CanvasBody(string? Title, string? Data);
public sealed record QuestionBody(string? Text, int Section, int Competence, string? CompetenceName, string? Family);
public sealed record DataBody(string? Data);
public sealed record GuideBody(string? Title, string? Content, int BaseVersion);
public sealed record OrderBody(List<string>? Ids);
public sealed record ImageBody(string? Data);

public sealed class Api(Store store)
{
    public const int MaxImageBytes = 5 * 1024 * 1024;
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

    public static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static readonly IResult Unauthorized = Error(401, "Session expirée : reconnectez-vous.");
    private static readonly IResult NotFound = Error(404, "Élément introuvable.");
    private static readonly IResult Forbidden = Error(403, "Réservé aux éditeurs des guides.");

    private bool IsEditor(User user) => store.Editors.Contains(user.Username);

    private object UserInfo(User u) => new { id = u.Id, username = u.Username, displayName = u.DisplayName, canEditGuides = IsEditor(u) };

    private IResult Session(User user) => Results.Ok(new { token = store.OpenSession(user), user = UserInfo(user) });

    private User? Caller(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && store.Sessions.TryGetValue(header[7..].Trim(), out var user) ? user : null;
    }

    /// <summary>Runs a call under the store's lock, for a signed-in caller only.</summary>
    private IResult Signed(HttpContext http, Func<User, IResult> action)
    {
        lock (store.Gate) return Caller(http) is { } user ? action(user) : Unauthorized;
    }

    public void MapAuth(WebApplication app)
    {
        app.MapPost("/api/auth/login", (LoginBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.UsernameOrEmail) || string.IsNullOrEmpty(body.Password))
                return Error(400, "Nom d'utilisateur et mot de passe requis.");
            lock (store.Gate)
                return store.Find(body.UsernameOrEmail) is { } user && Store.CheckPassword(user, body.Password)
                    ? Session(user) : Error(401, "Nom d'utilisateur ou mot de passe invalide.");
        });

        app.MapPost("/api/auth/register", (RegisterBody body) =>
        {
            var username = (body.Username ?? "").Trim();
            var email = (body.Email ?? "").Trim();
            if (username.Length == 0 || email.Length == 0 || string.IsNullOrEmpty(body.Password))
                return Error(400, "Nom d'utilisateur, courriel et mot de passe sont requis.");
            if (!PasswordRules.IsPlausibleEmail(email)) return Error(400, "Adresse courriel invalide.");
            if (PasswordRules.Validate(body.Password, body.Password) is { } rule) return Error(400, rule);
            lock (store.Gate)
            {
                if (store.Find(username) != null || store.Find(email) != null)
                    return Error(409, "Ce nom d'utilisateur ou ce courriel est déjà utilisé.");
                var user = new User { Username = username, Email = email, DisplayName = string.IsNullOrWhiteSpace(body.DisplayName) ? username : body.DisplayName.Trim() };
                Store.SetPassword(user, body.Password);
                store.Users.Add(user);
                return Session(user);
            }
        });

        app.MapGet("/api/auth/me", (HttpContext http) => Signed(http, user => Results.Ok(UserInfo(user))));

        app.MapPost("/api/auth/password-reset/request", (ResetBody body) =>
        {
            lock (store.Gate)
            {
                if (store.Find(body.UsernameOrEmail ?? "") is { } user)
                {
                    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                    user.ResetCode = (code, DateTime.UtcNow + CodeLifetime);
                    // Mail stand-in: the message is printed here instead of sent.
                    Console.WriteLine($"CANEVAS_MAIL to={user.Email} code={code}");
                }
            }
            return Results.Json(new { message = "Si un compte correspond, un code à 6 chiffres a été envoyé à son adresse courriel." }, statusCode: 202);
        });

        app.MapPost("/api/auth/password-reset/confirm", (ResetBody body) =>
        {
            if (PasswordRules.Validate(body.NewPassword, body.NewPassword) is { } rule) return Error(400, rule);
            lock (store.Gate)
            {
                var user = store.Find(body.UsernameOrEmail ?? "");
                if (user?.ResetCode is not { } reset || reset.Expires < DateTime.UtcNow || reset.Code != PasswordRules.NormalizeCode(body.Code))
                    return Error(400, "Code invalide ou expiré : demandez un nouveau code.");
                user.ResetCode = null;
                Store.SetPassword(user, body.NewPassword!);
                store.CloseSessions(user);
                return Session(user);
            }
        });

        app.MapPost("/api/auth/change-password", (HttpContext http, ChangePasswordBody body) => Signed(http, user =>
        {
            if (!Store.CheckPassword(user, body.CurrentPassword ?? "")) return Error(400, "Mot de passe actuel incorrect.");
            if (PasswordRules.Validate(body.NewPassword, body.NewPassword) is { } rule) return Error(400, rule);
            Store.SetPassword(user, body.NewPassword!);
            store.CloseSessions(user);
            return Session(user);
        }));
    }

    public void MapCanvases(WebApplication app)
    {
        app.MapGet("/api/canvas", (HttpContext http) => Signed(http, user => Results.Ok(
            user.Canvases.Values.OrderByDescending(c => c.UpdatedAt).Select(c => new { id = c.Id, title = c.Title, updatedAt = c.UpdatedAt }))));

        app.MapPost("/api/canvas", (HttpContext http, CanvasBody body) => Signed(http, user =>
        {
            var canvas = new Canvas { Title = body.Title ?? "", Data = body.Data ?? "" };
            user.Canvases[canvas.Id] = canvas;
            return Results.Json(new { id = canvas.Id }, statusCode: 201);
        }));

        app.MapGet("/api/canvas/{id}", (HttpContext http, string id) => Signed(http, user =>
            user.Canvases.TryGetValue(id, out var c) ? Results.Ok(new { id = c.Id, title = c.Title, data = c.Data }) : NotFound));

        app.MapPut("/api/canvas/{id}", (HttpContext http, string id, CanvasBody body) => Signed(http, user =>
        {
            if (!user.Canvases.TryGetValue(id, out var c)) return NotFound;
            (c.Title, c.Data, c.UpdatedAt) = (body.Title ?? "", body.Data ?? "", DateTime.UtcNow);
            return Results.NoContent();
        }));

        app.MapPut("/api/canvas/{id}/title", (HttpContext http, string id, CanvasBody body) => Signed(http, user =>
        {
            if (!user.Canvases.TryGetValue(id, out var c)) return NotFound;
            if (string.IsNullOrWhiteSpace(body.Title)) return Error(400, "Le titre est vide.");
            (c.Title, c.UpdatedAt) = (body.Title.Trim(), DateTime.UtcNow);
            return Results.NoContent();
        }));

        app.MapDelete("/api/canvas/{id}", (HttpContext http, string id) => Signed(http, user =>
            user.Canvases.Remove(id) ? Results.NoContent() : NotFound));

        app.MapGet("/api/questions", (HttpContext http) => Signed(http, user => Results.Ok(user.Questions.Values)));

        app.MapPost("/api/questions", (HttpContext http, QuestionBody body) => Signed(http, user =>
        {
            if (string.IsNullOrWhiteSpace(body.Text)) return Error(400, "La question est vide.");
            var q = new CustomQuestion(Guid.NewGuid().ToString("N"), body.Text, body.Section, body.Competence, body.CompetenceName ?? "", body.Family ?? "");
            user.Questions[q.Id] = q;
            return Results.Json(new { id = q.Id }, statusCode: 201);
        }));

        // PUT stores the question under that id, so an edited question of the bank is kept as well.
        app.MapPut("/api/questions/{id}", (HttpContext http, string id, QuestionBody body) => Signed(http, user =>
        {
            if (string.IsNullOrWhiteSpace(body.Text)) return Error(400, "La question est vide.");
            user.Questions[id] = new CustomQuestion(id, body.Text, body.Section, body.Competence, body.CompetenceName ?? "", body.Family ?? "");
            return Results.NoContent();
        }));

        app.MapDelete("/api/questions/{id}", (HttpContext http, string id) => Signed(http, user =>
            user.Questions.Remove(id) ? Results.NoContent() : NotFound));

        app.MapGet("/api/competence-categories", (HttpContext http) => Signed(http, user => Results.Ok(new { data = user.Categories })));

        app.MapPut("/api/competence-categories", (HttpContext http, DataBody body) => Signed(http, user =>
        {
            user.Categories = body.Data ?? "";
            return Results.NoContent();
        }));
    }

    public void MapGuides(WebApplication app)
    {
        IResult Editor(HttpContext http, Func<User, IResult> action) => Signed(http, user => IsEditor(user) ? action(user) : Forbidden);
        Guide? Active(string id) => store.Guides.FirstOrDefault(g => g.Id == id && !g.Deleted);
        IEnumerable<Guide> Listed() => store.Guides.Where(g => !g.Deleted).OrderBy(g => g.Position);
        int NextPosition() => store.Guides.Count == 0 ? 0 : store.Guides.Max(g => g.Position) + 1;
        IResult Conflict(Guide g) => Error(409, $"Ce guide a été modifié par {g.UpdatedBy} (version {g.Version}) pendant que vous travailliez.");

        app.MapGet("/api/guides", (HttpContext http) => Signed(http, user =>
            Results.Ok(new { guides = Listed().Select(g => g.Info), canEdit = IsEditor(user) })));

        app.MapPost("/api/guides", (HttpContext http, GuideBody body) => Editor(http, user =>
        {
            if (string.IsNullOrWhiteSpace(body.Title)) return Error(400, "Donnez un titre au guide.");
            var guide = new Guide { Position = NextPosition() };
            guide.Write(body.Title.Trim(), body.Content ?? "", user.DisplayName, "Création");
            store.Guides.Add(guide);
            return Results.Json(new { id = guide.Id }, statusCode: 201);
        }));

        app.MapPut("/api/guides/order", (HttpContext http, OrderBody body) => Editor(http, _ =>
        {
            var listed = Listed().ToList();
            var ids = body.Ids ?? new();
            if (ids.Count != listed.Count || ids.Distinct().Count() != ids.Count || listed.Any(g => !ids.Contains(g.Id)))
                return Error(400, "L'ordre ne correspond pas à la liste des guides.");
            foreach (var g in listed) g.Position = ids.IndexOf(g.Id);
            return Results.NoContent();
        }));

        app.MapPut("/api/guides/{id}", (HttpContext http, string id, GuideBody body) => Editor(http, user =>
        {
            if (Active(id) is not { } guide) return Error(404, "Ce guide a été supprimé.");
            if (string.IsNullOrWhiteSpace(body.Title)) return Error(400, "Donnez un titre au guide.");
            if (body.BaseVersion != guide.Version) return Conflict(guide);
            guide.Write(body.Title.Trim(), body.Content ?? "", user.DisplayName, "Modification");
            return Results.Ok(guide.Info);
        }));

        app.MapDelete("/api/guides/{id}", (HttpContext http, string id) => Editor(http, user =>
        {
            if (Active(id) is not { } guide) return Error(404, "Ce guide a été supprimé.");
            (guide.Deleted, guide.DeletedAt, guide.DeletedBy) = (true, DateTime.UtcNow, user.DisplayName);
            return Results.NoContent();
        }));

        app.MapGet("/api/guides/deleted", (HttpContext http) => Editor(http, _ => Results.Ok(
            store.Guides.Where(g => g.Deleted).OrderByDescending(g => g.DeletedAt)
                .Select(g => new { id = g.Id, title = g.Title, deletedAt = g.DeletedAt, deletedBy = g.DeletedBy }))));

        app.MapPost("/api/guides/{id}/undelete", (HttpContext http, string id) => Editor(http, _ =>
        {
            if (store.Guides.FirstOrDefault(g => g.Id == id && g.Deleted) is not { } guide) return NotFound;
            (guide.Deleted, guide.Position) = (false, NextPosition());
            return Results.Ok(guide.Info);
        }));

        app.MapGet("/api/guides/{id}/revisions", (HttpContext http, string id) => Signed(http, _ =>
            store.Guides.FirstOrDefault(g => g.Id == id) is { } guide
                ? Results.Ok(guide.Revisions.OrderByDescending(r => r.Version)
                    .Select(r => new { version = r.Version, title = r.Title, createdAt = r.CreatedAt, author = r.Author, note = r.Note }))
                : NotFound));

        app.MapGet("/api/guides/{id}/revisions/{version:int}", (HttpContext http, string id, int version) => Signed(http, _ =>
            store.Guides.FirstOrDefault(g => g.Id == id)?.Revisions.FirstOrDefault(r => r.Version == version) is { } r
                ? Results.Ok(r) : NotFound));

        app.MapPost("/api/guides/{id}/revisions/{version:int}/restore", (HttpContext http, string id, int version, GuideBody body) => Editor(http, user =>
        {
            if (Active(id) is not { } guide) return Error(404, "Ce guide a été supprimé.");
            if (guide.Revisions.FirstOrDefault(r => r.Version == version) is not { } revision) return NotFound;
            if (body.BaseVersion != guide.Version) return Conflict(guide);
            guide.Write(revision.Title, revision.Content, user.DisplayName, $"Restauration de la version {version}");
            return Results.Ok(guide.Info);
        }));

        app.MapPost("/api/guides/images", (HttpContext http, ImageBody body) => Editor(http, _ =>
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(body.Data ?? ""); }
            catch (FormatException) { return Error(400, "Image illisible."); }
            if (bytes.Length == 0 || bytes.Length > MaxImageBytes) return Error(400, "Image vide ou trop lourde.");
            var id = Guid.NewGuid().ToString();
            store.Images[id] = bytes;
            return Results.Json(new { id }, statusCode: 201);
        }));

        app.MapGet("/api/guides/images/{id}", (HttpContext http, string id) => Signed(http, _ =>
            store.Images.TryGetValue(id.ToLowerInvariant(), out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : NotFound));
    }
}
