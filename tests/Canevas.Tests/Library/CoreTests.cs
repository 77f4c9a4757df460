/*
 * Checks the core rules of the program without any engine: how build metadata picks a release
 * channel, server URL and data folder, when a failed request may be retried, how an interview
 * canvas survives JSON and edits, how a draft is tied to its owner, and how passwords, emails and
 * codes are validated. Each test drives static helpers or a canvas from Samples.Full and asserts
 * both the normal result and what happens on bad input.
 */
using Canevas.Core;
using Canevas.Data;
using Xunit;

namespace Canevas.Tests.Library;

public class CoreTests
{
    /// <summary>
    /// Builds the metadata dictionary BuildInfo reads; the URL defaults to a valid address and the
    /// label to empty, so each case changes one field at a time.
    /// </summary>
    static Dictionary<string, string> Meta(string channel, string url = "https://canevas.example", string label = "") =>
        new() { [BuildInfo.ChannelKey] = channel, [BuildInfo.ServerUrlKey] = url, [BuildInfo.LabelKey] = label };

    [Fact]
    public void Build_info_from_metadata_per_channel()
    {
        // With no version and no metadata the build falls back to the development channel, its
        // server URL, a "dev" data folder and a server that may be overridden.
        var dev = BuildInfo.From(null, new Dictionary<string, string>());
        Assert.Equal((ReleaseChannel.Dev, BuildInfo.DevServerUrl, "dev", true), (dev.Channel, dev.ServerUrl, dev.UserDataFolder, dev.AllowsServerOverride));
        // A channel padded with spaces still matches; the suffix and badge show it as TEST with
        // the version, and the trailing slash is cut from the URL.
        var staging = BuildInfo.From("1.2.0", Meta(" TEST ", "https://canevas.example/"));
        Assert.Equal((" — TEST (1.2.0)", "TEST — 1.2.0", "https://canevas.example", false), (staging.TitleSuffix, staging.Badge, staging.ServerUrl, staging.AllowsServerOverride));
        // A preview build shows its label in the badge and keeps its data in a separate "preview"
        // folder.
        var preview = BuildInfo.From("1.2.0", Meta("preview", label: "PR #20"));
        Assert.Equal(("APERÇU — PR #20", "preview"), (preview.Badge, preview.UserDataFolder));
        Assert.Equal("", BuildInfo.From("1.2.0", Meta("production")).TitleSuffix);
        // Production needs both a server URL and a version, an unknown channel name is refused,
        // and a preview needs a label; each case throws rather than falling back.
        Assert.Throws<InvalidOperationException>(() => BuildInfo.From("1.2.0", Meta("production", url: "")));
        Assert.Throws<InvalidOperationException>(() => BuildInfo.From(null, Meta("production")));
        Assert.Throws<InvalidOperationException>(() => BuildInfo.From("1.2.0", Meta("beta")));
        Assert.Throws<InvalidOperationException>(() => BuildInfo.From("1.2.0", Meta("preview")));
        // An address that carries a query string is rejected by returning null.
        Assert.Null(ServerAddress.Normalize("http://h:1/?debug=1", null));
        // Versions compare part by part as numbers, so 9 is below 10 and 1.9.0 needs the update to
        // 1.10.
        Assert.True(AppVersion.IsUpdateRequired("1.9.0", "1.10"));
        // A minimum version that cannot be parsed never forces an update.
        Assert.False(AppVersion.IsUpdateRequired("1.2.0", "n/a"));
    }

    [Fact]
    public void Retry_policy_follows_outcome_method_and_budget()
    {
        // A POST whose connection never opened can be retried, but one that timed out is not, as
        // it may have reached the server.
        Assert.True(RetryPolicy.ShouldRetry("POST", RequestOutcome.ConnectFailed, 0, 1));
        Assert.False(RetryPolicy.ShouldRetry("POST", RequestOutcome.TimedOut, 0, 1));
        Assert.True(RetryPolicy.ShouldRetry("GET", RequestOutcome.ConnectionLost, 0, 1));
        // Status 503 is retried even for a POST, while 504 and 404 are not.
        Assert.True(RetryPolicy.ShouldRetry("POST", RequestOutcome.Response, 503, 1));
        Assert.False(RetryPolicy.ShouldRetry("POST", RequestOutcome.Response, 504, 1));
        Assert.False(RetryPolicy.ShouldRetry("GET", RequestOutcome.Response, 404, 1));
        // Once the attempt count reaches MaxAttempts no further retry is allowed, and a fifth
        // argument of 44 stops a retry already at attempt 2.
        Assert.False(RetryPolicy.ShouldRetry("GET", RequestOutcome.ConnectFailed, 0, RetryPolicy.MaxAttempts));
        Assert.False(RetryPolicy.ShouldRetry("GET", RequestOutcome.ConnectFailed, 0, 2, 44));
        Assert.Equal(15, RetryPolicy.DelayBeforeNextAttempt(9));
    }

    [Fact]
    public void Canvas_json_round_trips_everything_and_tolerates_garbage()
    {
        var c = Samples.Full();
        // Setting the logo, strengths and interview date makes the round trip cover the optional
        // fields too.
        c.LogoBase64 = "AAAA"; c.LogoWidth = 3; c.LogoHeight = 2; c.Strengths = "Écoute"; c.InterviewDate = "2026-10-15";
        var again = InterviewCanvas.FromJson(c.ToJson());
        // Serialising twice and comparing the text shows nothing was lost or reordered.
        Assert.Equal(c.ToJson(), again.ToJson());
        var custom = again.SelectedQuestions.Single(q => q.IsCustom);
        Assert.Equal(SectionType.Personnalisee, custom.Section);
        Assert.Equal(c.SelectedQuestions.Select(q => q.Id), again.SelectedQuestions.Select(q => q.Id));
        // Malformed JSON yields an empty canvas instead of an exception, and a null field reads
        // back as an empty string.
        Assert.Equal(0, InterviewCanvas.FromJson("{pas du json").Count);
        Assert.Equal("", InterviewCanvas.FromJson("{\"candidateName\":null}").CandidateName);
    }

    [Fact]
    public void Canvas_selection_evaluations_and_new_candidate_copy()
    {
        var c = Samples.Full();
        var q = c.SelectedQuestions[0];
        // A question holding only the same Id is enough to deselect it, so selection matches by
        // Id.
        c.Toggle(new Question { Id = q.Id });
        Assert.False(c.IsSelected(q));
        // Adding the same question twice counts it once, bringing the five sample questions back
        // to five.
        c.Add(q); c.Add(q);
        Assert.Equal(5, c.Count);
        // An unknown key gives an evaluation with no score rather than a null evaluation.
        Assert.Null(c.EvaluationOf("inconnue").Score);
        var copy = c.CopyForNewCandidate();
        // The copy keeps company, job and questions but clears the candidate, the appreciation and
        // every score, so its average is null and prints as empty.
        Assert.Equal((5, "Groupe Exemple", "Analyste", "", "", ""), (copy.Count, copy.CompanyName, copy.JobTitle, copy.CandidateName, copy.GeneralAppreciation, CanvasEvaluation.Summary(copy).Average?.ToString() ?? ""));
    }

    [Fact]
    public void Draft_round_trips_for_its_owner_only()
    {
        // The draft is captured for user u1 and canvas c9 and must read back for that user only.
        var draft = CanvasDraft.Capture("u1", "c9", Samples.Full(), DateTime.UtcNow);
        var again = CanvasDraft.FromJson(draft.ToJson());
        Assert.True(again.BelongsTo("u1"));
        Assert.False(again.BelongsTo("u2"));
        Assert.Equal("c9", again.CanvasId);
        Assert.Equal(Samples.Full().CandidateName, again.Canvas().CandidateName);
        // JSON without an owner, or text that is not JSON, gives no draft.
        Assert.Null(CanvasDraft.FromJson("{}"));
        Assert.Null(CanvasDraft.FromJson("x"));
        // A name with path separators and accents becomes a file name of lower-case letters,
        // digits, dots and hyphens only, and different inputs keep different names.
        Assert.Matches("^[a-z0-9.-]+$", CanvasDraft.FileNameFor("../../é"));
        Assert.NotEqual(CanvasDraft.FileNameFor("a"), CanvasDraft.FileNameFor("b"));
    }

    [Fact]
    public void Password_rules_email_and_code()
    {
        // Spaces around an address are accepted, but a domain without a dot is not.
        Assert.True(PasswordRules.IsPlausibleEmail(" marie@exemple.com "));
        Assert.False(PasswordRules.IsPlausibleEmail("marie@exemple"));
        // Validate returns null when the password is accepted and otherwise a message naming the
        // broken rule.
        Assert.Null(PasswordRules.Validate("motdepasse1", "motdepasse1"));
        Assert.Contains("8 caractères", PasswordRules.Validate("a1", "a1"));
        Assert.Contains("lettre et un chiffre", PasswordRules.Validate("motdepasse", "motdepasse"));
        Assert.Contains("correspondent", PasswordRules.Validate("motdepasse1", "motdepasse2"));
        // Spaces and hyphens are stripped from a code, and a code with only five digits is
        // refused.
        Assert.Equal("123456", PasswordRules.NormalizeCode(" 123-456 "));
        Assert.Null(PasswordRules.NormalizeCode("12345"));
    }
}
