/*
 * Sends each request to the Canevas server through a Godot HttpRequest child node. It hands the
 * reply back as a status code with text, bytes or parsed Godot collections. The endpoint methods
 * build a JSON payload and call Send, which decodes the raw bytes from Attempt as UTF-8 text;
 * GetBytes skips the decoding. Attempt reads the base URL and token from AppState on every try,
 * classifies the transport result, and asks RetryPolicy whether to schedule another try on a
 * timer. A 426 reply is passed to AppState before the caller's callback runs, and callers get -1
 * whenever no HTTP response arrived.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using Godot.Collections;
using Canevas.Core;
using Array = Godot.Collections.Array;

/// <summary>
/// The single HTTP client for calling the Canevas API. Every screen talks to the server
/// through this. Bearer auth and the server base URL are applied centrally.
/// </summary>
public partial class ApiClient : Node
{
	/// <summary>
	/// Applies to each attempt on its own; the retry decision measures elapsed time from the first
	/// attempt instead.
	/// </summary>
	const double RequestTimeoutSeconds = 30;

	/// <summary>
	/// Set in _EnterTree, so it is null until this node enters the scene tree, and a later instance
	/// entering the tree replaces it.
	/// </summary>
	public static ApiClient Instance { get; private set; }

	public override void _EnterTree()
	{
		Instance = this;
	}

	/// <summary>
	/// Read on every attempt, so a base URL changed in AppState applies to the next request,
	/// including retries already scheduled.
	/// </summary>
	string BaseUrl => AppState.Instance.BaseUrl;

	/// <summary>
	/// Send a request. onDone(code, body), else code -1 with an empty body. Failed attempts are retried
	/// as <see cref="RetryPolicy"/> decides, unless retry is false.
	/// </summary>
	public void Send(HttpClient.Method method, string path, string body, Action<long, string> onDone, bool auth = true, bool retry = true)
	{
		// With retry false the attempt counter starts at RetryPolicy.MaxAttempts instead of 1. A
		// zero-length body reaches onDone as an empty string, never null.
		Attempt(method, path, body, (code, bytes) => onDone?.Invoke(code, bytes.Length > 0 ? Encoding.UTF8.GetString(bytes) : ""), auth, retry ? 1 : RetryPolicy.MaxAttempts, Time.GetTicksMsec());
	}

	public void GetBytes(string path, Action<long, byte[]> onDone)
	{
		// Always authenticated and starts at attempt 1, and the body is passed on undecoded, for
		// binary content such as images.
		Attempt(HttpClient.Method.Get, path, null, onDone, true, 1, Time.GetTicksMsec());
	}

	/// <summary>
	/// attempt counts from 1, and startedMsec stays the time of the first attempt, so all retries
	/// share one elapsed-time budget.
	/// </summary>
	void Attempt(HttpClient.Method method, string path, string body, Action<long, byte[]> onDone, bool auth, int attempt, ulong startedMsec)
	{
		// A fresh node for each attempt, so concurrent requests never share an HttpRequest; it is
		// freed when its reply arrives or when it fails to start.
		var req = new HttpRequest { Timeout = RequestTimeoutSeconds };
		AddChild(req);
		req.RequestCompleted += (result, code, _, bytes) =>
		{
			req.QueueFree();
			// Normalized so callbacks and the UTF-8 decoding in Send never see a null array.
			bytes ??= System.Array.Empty<byte>();
			var outcome = Classify((HttpRequest.Result)result);
			// Seconds since the first attempt: started at 1000 ms and now at 7500 ms gives 6.5.
			var elapsed = (Time.GetTicksMsec() - startedMsec) / 1000.0;
			// RetryPolicy receives the method as an upper-case name such as GET or PUT.
			if (RetryPolicy.ShouldRetry(method.ToString().ToUpperInvariant(), outcome, code, attempt, elapsed))
			{
				// The timer is created with process-always on, so a scheduled retry still fires
				// while the tree is paused. Each retry is a new Attempt with attempt + 1 and the
				// original start time, and the caller's callback runs once, from the final attempt
				// only.
				GetTree().CreateTimer(RetryPolicy.DelayBeforeNextAttempt(attempt), true, false, false).Timeout += () => Attempt(method, path, body, onDone, auth, attempt + 1, startedMsec);
				return;
			}
			// Only a real response keeps its status code; connect failures, lost connections,
			// timeouts and other failures all become -1.
			var finalCode = outcome == RequestOutcome.Response ? code : -1;
			// The 426 body is parsed as version info for AppState, and the caller still receives
			// the 426 afterwards.
			if (finalCode == 426) AppState.Instance.OnUpdateRequired(ServerVersionInfo.FromJson(System.Text.Encoding.UTF8.GetString(bytes))); // version gate
			onDone?.Invoke(finalCode, bytes);
		};

		// Rebuilt on each attempt, so a token set or cleared in AppState meanwhile also applies to
		// retries. The JSON content type goes out even on GET and DELETE.
		var headers = new List<string> { "Content-Type: application/json", AppVersion.HeaderName + ": " + AppState.Build.Version };
		// Without a token the request is still sent, just with no Authorization header.
		if (auth && !string.IsNullOrEmpty(AppState.Instance.Token)) headers.Add("Authorization: Bearer " + AppState.Instance.Token);

		var url = BaseUrl + path;
		var err = req.Request(url, headers.ToArray(), method, body ?? "");
		// A request that cannot start is reported at once as -1 and is never retried.
		if (err != Error.Ok)
		{
			req.QueueFree();
			onDone?.Invoke(-1, System.Array.Empty<byte>());
		}
	}

	/// <summary>
	/// Transport results are bucketed into the outcome kinds that RetryPolicy decides on. Any
	/// result not listed here counts as OtherFailure.
	/// </summary>
	static RequestOutcome Classify(HttpRequest.Result result)
	{
		switch (result)
		{
			case HttpRequest.Result.Success: return RequestOutcome.Response;
			case HttpRequest.Result.CantConnect:
			case HttpRequest.Result.CantResolve:
				return RequestOutcome.ConnectFailed;
			// A truncated chunked body counts as a lost connection, not as a response.
			case HttpRequest.Result.ChunkedBodySizeMismatch:
			case HttpRequest.Result.ConnectionError:
			case HttpRequest.Result.NoResponse:
				return RequestOutcome.ConnectionLost;
			case HttpRequest.Result.Timeout: return RequestOutcome.TimedOut;
			default: return RequestOutcome.OtherFailure;
		}
	}

	/// <summary>GET /api/version — the server's build label and its client-version policy, exactly as the server reports them.</summary>
	public void GetServerVersion(Action<ServerVersionInfo> onDone)
	{
		// Sent without auth; any status other than 200 yields null, so callers must handle null.
		Send(HttpClient.Method.Get, "/api/version", null, (code, text) => onDone(code == 200 ? ServerVersionInfo.FromJson(text) : null), auth: false);
	}

	public void RequestPasswordReset(string usernameOrEmail, Action<long, string> onDone)
	{
		// Both password-reset calls go out without the bearer token.
		Send(HttpClient.Method.Post, "/api/auth/password-reset/request",
			Json.Stringify(new Dictionary { { "usernameOrEmail", usernameOrEmail } }, "", true, false), onDone, auth: false);
	}

	public void ConfirmPasswordReset(string usernameOrEmail, string code, string newPassword, Action<long, string> onDone)
	{
		Send(HttpClient.Method.Post, "/api/auth/password-reset/confirm",
			Json.Stringify(new Dictionary { { "usernameOrEmail", usernameOrEmail }, { "code", code }, { "newPassword", newPassword } }, "", true, false), onDone, auth: false);
	}

	public void ChangePassword(string currentPassword, string newPassword, Action<long, string> onDone)
	{
		// Unlike the reset calls, this one carries the bearer token whenever one is set.
		Send(HttpClient.Method.Post, "/api/auth/change-password",
			Json.Stringify(new Dictionary { { "currentPassword", currentPassword }, { "newPassword", newPassword } }), onDone);
	}

	/// <summary>The "message" string of a `{"message": "..."}` body, or the fallback when the body is not JSON or has no message.</summary>
	public static string MessageFrom(string json, string fallback)
	{
		// Empty bodies, unparseable text, and JSON arrays or scalars all give the fallback.
		if (string.IsNullOrWhiteSpace(json)) return fallback;
		var parsed = Json.ParseString(json);
		if (parsed.VariantType != Variant.Type.Dictionary) return fallback;
		var dict = parsed.AsGodotDictionary();
		// The value is converted with AsString, so a non-string message comes back in its string
		// form.
		return dict.ContainsKey("message") ? dict["message"].AsString() : fallback;
	}

	/// <summary>Whether /health answers at the base URL.</summary>
	public void Health(Action<bool> onDone)
	{
		// Sent without auth and with no retries, so an unreachable server is reported after a
		// single attempt.
		Send(HttpClient.Method.Get, "/health", null, (code, _) => onDone(code == 200), auth: false, retry: false);
	}

	// --- canvases ---------------------------------------------------------------------

	public void ListCanvases(Action<bool, Array> onDone)
	{
		Send(HttpClient.Method.Get, "/api/canvas", null, (code, text) =>
		{
			// A non-200 code or a body that is not a JSON array both report failure, and the list
			// handed back is never null.
			var list = code == 200 ? ParseArray(text) : null;
			onDone(list != null, list ?? new Array());
		});
	}

	public void LoadCanvas(string id, Action<bool, Dictionary> onDone)
	{
		Send(HttpClient.Method.Get, $"/api/canvas/{id}", null, (code, text) =>
		{
			var doc = code == 200 ? ParseDict(text) : null;
			onDone(doc != null, doc ?? new Dictionary());
		});
	}

	/// <summary>Create (POST when id is empty, returning the new id) or overwrite (PUT) a canvas from its JSON data.</summary>
	public void SaveCanvas(string id, string title, string dataJson, Action<bool, string> onDone)
	{
		// dataJson is sent as a string value, so the canvas JSON is nested as an encoded string
		// rather than as an object.
		var payload = Json.Stringify(new Dictionary { { "title", title }, { "data", dataJson } });
		if (string.IsNullOrEmpty(id))
		{
			Send(HttpClient.Method.Post, "/api/canvas", payload, (code, text) =>
			{
				// A success reply without an id field still reports ok with an empty id.
				var ok = code == 200 || code == 201;
				var newId = "";
				if (ok)
				{
					var doc = ParseDict(text);
					if (doc != null && doc.ContainsKey("id")) newId = doc["id"].AsString();
				}
				onDone(ok, newId);
			});
		}
		else
		{
			// The PUT reply body is ignored, and the id passed in comes back unchanged.
			Send(HttpClient.Method.Put, $"/api/canvas/{id}", payload, (code, _) => onDone(code == 200 || code == 204, id));
		}
	}

	// --- questions --------------------------------------------------------------------

	public void ListQuestions(Action<bool, Array> onDone)
	{
		Send(HttpClient.Method.Get, "/api/questions", null, (code, text) =>
		{
			var list = code == 200 ? ParseArray(text) : null;
			onDone(list != null, list ?? new Array());
		});
	}

	public void CreateQuestion(string text, int section, int competence, string competenceName, string family, Action<bool, string> onDone)
	{
		// A null competence name or family is sent as an empty string.
		var payload = Json.Stringify(new Dictionary { { "text", text }, { "section", section }, { "competence", competence }, { "competenceName", competenceName ?? "" }, { "family", family ?? "" } });
		Send(HttpClient.Method.Post, "/api/questions", payload, (code, body) =>
		{
			var ok = code == 200 || code == 201;
			var newId = "";
			if (ok)
			{
				var doc = ParseDict(body);
				if (doc != null && doc.ContainsKey("id")) newId = doc["id"].AsString();
			}
			onDone(ok, newId);
		});
	}

	// --- competence categories (exam categories tree, stored server-side) -------------

	/// <summary>The tree JSON as stored on the server; "{}" when the server returns no data.</summary>
	public void GetCompetenceCategories(Action<bool, string> onDone)
	{
		Send(HttpClient.Method.Get, "/api/competence-categories", null, (code, text) =>
		{
			// A 200 with no data field still reports success with "{}", and failures also pass
			// "{}".
			var json = "{}";
			var ok = code == 200;
			if (ok)
			{
				var doc = ParseDict(text);
				if (doc != null && doc.ContainsKey("data")) json = doc["data"].AsString();
			}
			onDone(ok, json);
		});
	}

	public void SaveCompetenceCategories(string json, Action<long, string> onDone)
	{
		// The tree JSON is wrapped as a string under data, matching how GetCompetenceCategories
		// unwraps it.
		Send(HttpClient.Method.Put, "/api/competence-categories", Json.Stringify(new Dictionary { { "data", json } }), onDone);
	}

	/// <summary>Identity of the current token.</summary>
	public void Me(Action<long, Dictionary> onDone)
	{
		Send(HttpClient.Method.Get, "/api/auth/me", null, (code, text) =>
		{
			var doc = code == 200 ? ParseDict(text) : null;
			// The raw status is passed on so callers can tell a 401 from a network failure (-1).
			// The dictionary is empty unless the code is 200 and the body is a JSON object.
			onDone(code, doc ?? new Dictionary());
		});
	}

	public void UpdateQuestion(string id, string text, int section, int competence, string competenceName, string family, Action<bool> onDone)
	{
		var payload = Json.Stringify(new Dictionary { { "text", text }, { "section", section }, { "competence", competence }, { "competenceName", competenceName ?? "" }, { "family", family ?? "" } });
		Send(HttpClient.Method.Put, $"/api/questions/{id}", payload, (code, _) => onDone(code == 200 || code == 204));
	}

	public void DeleteQuestion(string id, Action<bool> onDone)
	{
		// Only 200 or 204 counts as success; anything else, including -1, is false.
		Send(HttpClient.Method.Delete, $"/api/questions/{id}", null, (code, _) => onDone(code == 200 || code == 204));
	}

	public void DeleteCanvas(string id, Action<bool> onDone)
	{
		Send(HttpClient.Method.Delete, $"/api/canvas/{id}", null, (code, _) => onDone(code == 200 || code == 204));
	}

	public void RenameCanvas(string id, string title, Action<bool> onDone)
	{
		Send(HttpClient.Method.Put, $"/api/canvas/{id}/title", Json.Stringify(new Dictionary { { "title", title } }), (code, _) => onDone(code == 200 || code == 204));
	}

	// --- guides ------------------------------------------------------------------------
	// Guide calls hand back the raw status code and body rather than the parsed
	// dictionaries the canvas/question calls return.

	public void ListGuides(Action<long, string> onDone)
	{
		Send(HttpClient.Method.Get, "/api/guides", null, onDone);
	}

	public void CreateGuide(string title, string content, Action<long, string> onDone)
	{
		Send(HttpClient.Method.Post, "/api/guides", Json.Stringify(new Dictionary { { "title", title }, { "content", content } }), onDone);
	}

	public void UpdateGuide(string id, string title, string content, int baseVersion, Action<long, string> onDone)
	{
		// baseVersion goes in the body next to title and content, and the status and body come
		// back untouched.
		Send(HttpClient.Method.Put, $"/api/guides/{id}", Json.Stringify(new Dictionary { { "title", title }, { "content", content }, { "baseVersion", baseVersion } }), onDone);
	}

	public void DeleteGuide(string id, Action<long, string> onDone)
	{
		Send(HttpClient.Method.Delete, $"/api/guides/{id}", null, onDone);
	}

	/// <summary>Guides that were deleted.</summary>
	public void ListDeletedGuides(Action<long, string> onDone)
	{
		Send(HttpClient.Method.Get, "/api/guides/deleted", null, onDone);
	}

	public void UndeleteGuide(string id, Action<long, string> onDone)
	{
		// Sends an empty body, though the Content-Type header still says JSON.
		Send(HttpClient.Method.Post, $"/api/guides/{id}/undelete", "", onDone);
	}

	public void ReorderGuides(IEnumerable<string> ids, Action<long, string> onDone)
	{
		// The ids are copied into a Godot Array so Json.Stringify can encode them, keeping the
		// order given.
		var array = new Array();
		foreach (var id in ids) array.Add(id);
		Send(HttpClient.Method.Put, "/api/guides/order", Json.Stringify(new Dictionary { { "ids", array } }), onDone);
	}

	public void ListGuideRevisions(string id, Action<long, string> onDone)
	{
		Send(HttpClient.Method.Get, $"/api/guides/{id}/revisions", null, onDone);
	}

	public void GetGuideRevision(string id, int version, Action<long, string> onDone)
	{
		Send(HttpClient.Method.Get, $"/api/guides/{id}/revisions/{version}", null, onDone);
	}

	public void RestoreGuideRevision(string id, int version, int baseVersion, Action<long, string> onDone)
	{
		Send(HttpClient.Method.Post, $"/api/guides/{id}/revisions/{version}/restore", Json.Stringify(new Dictionary { { "baseVersion", baseVersion } }), onDone);
	}

	public void UploadGuideImage(byte[] data, Action<long, string> onDone)
	{
		// The image bytes travel base64-encoded inside JSON, because Send carries only text
		// bodies.
		Send(HttpClient.Method.Post, "/api/guides/images", Json.Stringify(new Dictionary { { "data", Convert.ToBase64String(data) } }), onDone);
	}

	public void GetGuideImage(string id, Action<long, byte[]> onDone)
	{
		// Goes through GetBytes, so the image comes back as raw bytes and always with auth.
		GetBytes($"/api/guides/images/{id}", onDone);
	}

	// --- helpers -------------------------------------------------------------------------

	static Dictionary ParseDict(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		// Checking the first non-blank character rejects plain text or HTML bodies before parsing.
		// Anything that is not a JSON object yields null.
		if (text.TrimStart().Length == 0 || text.TrimStart()[0] != '{') return null;
		var parsed = Json.ParseString(text);
		return parsed.VariantType == Variant.Type.Dictionary ? parsed.AsGodotDictionary() : null;
	}

	static Array ParseArray(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		// Same guard as ParseDict, but it requires a JSON array.
		if (text.TrimStart().Length == 0 || text.TrimStart()[0] != '[') return null;
		var parsed = Json.ParseString(text);
		return parsed.VariantType == Variant.Type.Array ? parsed.AsGodotArray() : null;
	}
}
