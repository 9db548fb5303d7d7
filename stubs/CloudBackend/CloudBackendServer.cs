// Stand-in for MyRGB's cloud backend and sign-in service: the auth routes (authorize with PKCE,
// token exchange and refresh, logout) and the REST routes the app calls (synced presets, community
// presets, shares, installs, reports, supporters, profiles), kept in memory. Nobody is ever a
// supporter here: the supporters table stays empty.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace CloudStub;

public sealed class CloudBackendServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _key;
    private readonly Action<string> _print;
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Challenge, string Provider)> _codes = new();
    private readonly Dictionary<string, JsonObject> _tokens = new();
    private readonly Dictionary<string, JsonObject> _refresh = new();
    private readonly List<JsonObject> _synced = [];
    private readonly List<JsonObject> _shared = [];
    private readonly Dictionary<string, bool> _badges = new();
    public List<JsonObject> Reports { get; } = [];
    public string Url { get; }

    public CloudBackendServer(int port, string key, Action<string>? print = null)
    {
        _key = key;
        _print = print ?? (_ => { });
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(context); }
            catch (Exception ex) { Reply(context.Response, 500, new JsonObject { ["message"] = ex.Message }); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var req = context.Request;
        var res = context.Response;
        var path = req.Url!.AbsolutePath.Trim('/');
        var query = HttpUtility.ParseQueryString(req.Url.Query);
        var body = req.HasEntityBody ? JsonNode.Parse(await new StreamReader(req.InputStream).ReadToEndAsync()) : null;
        _print($"{req.HttpMethod} /{path}{req.Url.Query}");

        if (path == "auth/v1/authorize")
        {
            // The browser lands here; the code goes back to the app's redirect with the challenge kept.
            var code = Guid.NewGuid().ToString("N");
            lock (_gate) _codes[code] = (query["code_challenge"] ?? "", query["provider"] ?? "");
            res.Redirect($"{query["redirect_to"]}?code={code}");
            res.Close();
            return;
        }
        if (req.Headers["apikey"] != _key) { Reply(res, 401, new JsonObject { ["message"] = "Invalid API key" }); return; }

        if (path == "auth/v1/token")
        {
            JsonObject? user = null;
            lock (_gate)
            {
                // Every challenge is checked as the SHA-256 of the verifier and
                // code_challenge_method is never read, so a challenge sent with the plain method,
                // which PKCE compares with the verifier as it is, never matches here.
                if (query["grant_type"] == "pkce" && _codes.Remove(body?["auth_code"]?.GetValue<string>() ?? "", out var grant)
                    && Challenge(body?["code_verifier"]?.GetValue<string>() ?? "") == grant.Challenge)
                    user = UserFor(grant.Provider);
                else if (query["grant_type"] == "refresh_token" && _refresh.Remove(body?["refresh_token"]?.GetValue<string>() ?? "", out var known))
                    user = known;
            }
            if (user is null) { Reply(res, 400, new JsonObject { ["error_description"] = "Invalid grant" }); return; }
            Reply(res, 200, Session(user));
            return;
        }

        JsonObject? me;
        lock (_gate) me = _tokens.GetValueOrDefault(req.Headers["Authorization"]?.Replace("Bearer ", "") ?? "");
        var uid = me?["id"]!.GetValue<string>();
        if (me is null && !(path == "rest/v1/community_presets" && req.Headers["Authorization"] is null))
        {
            Reply(res, 401, new JsonObject { ["message"] = "JWT expired or invalid" });
            return;
        }

        lock (_gate)
        {
            switch (req.HttpMethod, path)
            {
                case ("POST", "auth/v1/logout"):
                    foreach (var t in _tokens.Where(t => t.Value == me).Select(t => t.Key).ToList()) _tokens.Remove(t);
                    Reply(res, 204, null);
                    return;
                case ("POST", "rest/v1/rpc/delete_my_account"):
                    _synced.RemoveAll(r => (string?)r["user_id"] == uid);
                    _shared.RemoveAll(r => (string?)r["author_id"] == uid);
                    foreach (var t in _tokens.Where(t => t.Value == me).Select(t => t.Key).ToList()) _tokens.Remove(t);
                    Reply(res, 204, null);
                    return;
                case ("GET", "rest/v1/synced_presets"):
                    Reply(res, 200, new JsonArray(_synced.Where(r => (string?)r["user_id"] == uid)
                        .Select(r => (JsonNode)new JsonObject { ["preset_id"] = r["preset_id"]!.DeepClone(), ["data"] = r["data"]!.DeepClone(), ["deleted"] = r["deleted"]!.DeepClone(), ["updated_at"] = r["updated_at"]!.DeepClone() }).ToArray()));
                    return;
                case ("POST", "rest/v1/synced_presets"):
                    foreach (var row in body!.AsArray().OfType<JsonObject>())
                    {
                        if ((string?)row["user_id"] != uid) { Reply(res, 403, new JsonObject { ["message"] = "Row belongs to another user" }); return; }
                        _synced.RemoveAll(r => (string?)r["user_id"] == uid && (string?)r["preset_id"] == (string?)row["preset_id"]);
                        _synced.Add((JsonObject)row.DeepClone());
                    }
                    Reply(res, 201, null);
                    return;
                case ("GET", "rest/v1/community_presets"):
                    IEnumerable<JsonObject> rows = _shared;
                    if (query["name"] is { } name && name.StartsWith("ilike.*"))
                        rows = rows.Where(r => r["name"]!.GetValue<string>().Contains(name[7..].TrimEnd('*'), StringComparison.OrdinalIgnoreCase));
                    rows = query["order"]?.StartsWith("downloads") == true
                        ? rows.OrderByDescending(r => (int)r["downloads"]!).ThenByDescending(r => (string?)r["created_at"], StringComparer.Ordinal)
                        : rows.OrderByDescending(r => (string?)r["created_at"], StringComparer.Ordinal);
                    Reply(res, 200, new JsonArray(rows.Take(int.TryParse(query["limit"], out var limit) ? limit : 60).Select(r => r.DeepClone()).ToArray()));
                    return;
                case ("POST", "rest/v1/shared_presets"):
                    var shared = (JsonObject)body!.DeepClone();
                    shared["id"] = Guid.NewGuid().ToString();
                    shared["downloads"] = 0;
                    shared["created_at"] = DateTimeOffset.UtcNow.ToString("O");
                    shared["author_id"] = uid;
                    shared["author_name"] = me!["user_metadata"]!["full_name"]!.DeepClone();
                    shared["author_supporter"] = false;
                    _shared.Add(shared);
                    Reply(res, 201, null);
                    return;
                case ("DELETE", "rest/v1/shared_presets"):
                    // Row-level security: a delete of someone else's row matches nothing.
                    _shared.RemoveAll(r => "eq." + (string?)r["id"] == query["id"] && (string?)r["author_id"] == uid);
                    Reply(res, 204, null);
                    return;
                case ("POST", "rest/v1/rpc/count_install"):
                    if (_shared.FirstOrDefault(r => (string?)r["id"] == body?["p_id"]?.GetValue<string>()) is { } installed)
                        installed["downloads"] = (int)installed["downloads"]! + 1;
                    Reply(res, 204, null);
                    return;
                case ("POST", "rest/v1/preset_reports"):
                    var report = (JsonObject)body!.DeepClone();
                    report["reporter_id"] = uid;
                    Reports.Add(report);
                    Reply(res, 201, null);
                    return;
                case ("GET", "rest/v1/supporters"):
                    Reply(res, 200, new JsonArray());
                    return;
                case ("GET", "rest/v1/profiles"):
                    Reply(res, 200, _badges.TryGetValue(uid!, out var show) ? new JsonArray(new JsonObject { ["show_supporter_badge"] = show }) : new JsonArray());
                    return;
                case ("PATCH", "rest/v1/profiles"):
                    _badges[uid!] = body?["show_supporter_badge"]?.GetValue<bool>() ?? true;
                    Reply(res, 204, null);
                    return;
            }
        }
        Reply(res, 404, new JsonObject { ["message"] = $"No route {req.HttpMethod} /{path}" });
    }

    /// <summary>One made-up account per sign-in provider, so two providers give two users.</summary>
    private static JsonObject UserFor(string provider) => new()
    {
        ["id"] = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(provider))).ToString(),
        ["email"] = $"{provider}-user@localhost",
        ["user_metadata"] = new JsonObject { ["full_name"] = $"Local {provider} user" },
        ["app_metadata"] = new JsonObject { ["provider"] = provider },
    };

    private JsonObject Session(JsonObject user)
    {
        string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
        lock (_gate)
        {
            _tokens[access] = user;
            _refresh[refresh] = user;
        }
        // expires_in is reported, but access tokens here stay valid until logout or account
        // deletion, unlike an OAuth access token, which lapses after that many seconds.
        return new JsonObject { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600, ["user"] = user.DeepClone() };
    }

    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static void Reply(HttpListenerResponse res, int status, JsonNode? body)
    {
        res.StatusCode = status;
        if (body is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            res.ContentType = "application/json";
            res.OutputStream.Write(bytes);
        }
        res.Close();
    }

    public void Dispose() => _listener.Close();
}
