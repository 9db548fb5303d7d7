/*
 * Connects the app to a Supabase project through one HttpClient. Sign-in runs the PKCE code flow
 * in the browser. The resulting session is kept in memory and also written to a SessionStore file.
 * Every authenticated call goes through Get or Send, which get a bearer token from TokenAsync;
 * TokenAsync refreshes the token, one caller at a time, when it is within a minute of expiry.
 * Preset sync reads and upserts rows keyed by user and preset id, and the community calls browse,
 * share, delete, count installs and report. Failures surface as CloudException, using the server's
 * message when one can be read.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MyRGB.Core.Presets;

namespace MyRGB.Cloud;

/// <summary>
/// The MyRGB cloud on Supabase: Auth for the account, the PostgREST API for the synced
/// presets and the community gallery.
///
/// A sign-in is the OAuth authorization-code flow with PKCE, over the system browser:
/// no password and no client secret pass through the app.
/// </summary>
public sealed partial class SupabaseCloud : ICloud, IDisposable
{
    /// <summary>
    /// Web defaults read property names case-insensitively, so records such as SyncedRow with
    /// Preset_id bind to the snake_case columns, and the snake_case anonymous bodies serialize with
    /// their names unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly CloudConfig _config;
    private readonly SessionStore _store;
    private readonly HttpClient _http;
    /// <summary>
    /// A one-slot semaphore, so at most one token refresh is in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Null while signed out; after construction it changes only through SetSession.
    /// </summary>
    private StoredSession? _session;

    public SupabaseCloud(CloudConfig config, string dataDirectory,
        HttpMessageHandler? handler = null)
    {
        _config = config;
        _store = new SessionStore(Path.Combine(dataDirectory, "session.bin"));
        // The BaseAddress ends in a slash so that relative paths like auth/v1/token are appended
        // to the project URL instead of replacing its last path segment.
        _http = new HttpClient(handler ?? new HttpClientHandler())
        {
            BaseAddress = new Uri(config.Url + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        // The apikey header goes on every request, including anonymous gallery reads that carry no
        // bearer token.
        _http.DefaultRequestHeaders.Add("apikey", config.PublishableKey);
        // A restored session may already be expired; TokenAsync refreshes it on first use.
        _session = _store.Load();
    }

    public bool IsConfigured => true;
    public CloudUser? User => _session?.User;
    public event EventHandler? UserChanged;

    // -- Account ------------------------------------------------------------

    public async Task SignInAsync(string provider, CancellationToken ct)
    {
        // Only the challenge travels in the browser URL; the verifier stays in memory until the
        // token exchange, where it proves the same client started the flow.
        var (verifier, challenge) = Pkce.Create();
        // BrowserSignIn supplies the redirect address, and the lambda builds the authorize URL
        // around it; the call returns the authorization code.
        var code = await BrowserSignIn.GetCodeAsync(redirect =>
            $"{_config.Url}/auth/v1/authorize?provider={Uri.EscapeDataString(provider)}" +
            $"&redirect_to={Uri.EscapeDataString(redirect)}" +
            $"&code_challenge={challenge}&code_challenge_method=s256", ct);

        // ReadSession turns a failed exchange into a CloudException, so SetSession runs only with
        // a complete session.
        var reply = await _http.PostAsJsonAsync(
            "auth/v1/token?grant_type=pkce", new { auth_code = code, code_verifier = verifier }, ct);
        SetSession(await ReadSession(reply, ct));
    }

    public async Task SignOutAsync()
    {
        var session = _session;
        if (session is not null)
        {
            // A failed logout call must not keep the user signed in here, so network errors and
            // timeouts are ignored and the local session is still cleared.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, "auth/v1/logout");
                req.Headers.Authorization = new("Bearer", session.AccessToken);
                // The reply is disposed unread, because only reaching the server matters here.
                using var _ = await _http.SendAsync(req);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        SetSession(null);
    }

    public async Task DeleteAccountAsync(CancellationToken ct)
    {
        // Send throws on a failed RPC, so the local session is cleared only after the server
        // accepted the deletion.
        await Send(HttpMethod.Post, "rest/v1/rpc/delete_my_account", new { }, ct);
        SetSession(null);
    }

    private void SetSession(StoredSession? session)
    {
        _session = session;
        // The store is updated before the event fires, so UserChanged handlers already see the new
        // User.
        if (session is null) _store.Clear(); else _store.Save(session);
        UserChanged?.Invoke(this, EventArgs.Empty);
    }

    private static async Task<StoredSession> ReadSession(
        HttpResponseMessage reply, CancellationToken ct)
    {
        var body = await reply.Content.ReadFromJsonAsync<JsonObject>(Json, ct);
        // A reply without an access_token counts as a failure even with a success status.
        if (!reply.IsSuccessStatusCode || body?["access_token"] is null)
            throw new CloudException(ErrorText(body) ?? "Sign-in failed. Please try again.");

        var user = body["user"]!;
        var meta = user["user_metadata"];
        var email = user["email"]?.GetValue<string>();
        // The display name falls back through three metadata fields, then the part of the email
        // before the @, then a fixed label.
        var name = meta?["full_name"]?.GetValue<string>()
                   ?? meta?["name"]?.GetValue<string>()
                   ?? meta?["user_name"]?.GetValue<string>()
                   ?? email?.Split('@')[0]
                   ?? "MyRGB user";

        // A missing expires_in is treated as one hour, turned into an absolute expiry time
        // measured from now.
        return new StoredSession(
            body["access_token"]!.GetValue<string>(),
            body["refresh_token"]!.GetValue<string>(),
            DateTimeOffset.UtcNow.AddSeconds(body["expires_in"]?.GetValue<int>() ?? 3600),
            new CloudUser(Guid.Parse(user["id"]!.GetValue<string>()), name, email,
                Provider: user["app_metadata"]?["provider"]?.GetValue<string>()));
    }

    /// <summary>A live access token, refreshing it when it is about to expire.</summary>
    private async Task<string> TokenAsync(CancellationToken ct)
    {
        var session = _session ?? throw new CloudException("Sign in first.");
        // The one-minute margin keeps a token from expiring while a request is still on its way.
        if (session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            return session.AccessToken;

        await _refreshLock.WaitAsync(ct);
        try
        {
            // This is checked again under the lock, because a caller that waited here may find
            // another caller already refreshed the token.
            session = _session ?? throw new CloudException("Sign in first.");
            if (session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
                return session.AccessToken;

            var reply = await _http.PostAsJsonAsync(
                "auth/v1/token?grant_type=refresh_token",
                new { refresh_token = session.RefreshToken }, ct);
            // 400 or 401 means the refresh token was rejected, so the session is dropped. Other
            // failures reach ReadSession, which throws but keeps the stored session for a later
            // retry.
            if (reply.StatusCode is System.Net.HttpStatusCode.BadRequest
                or System.Net.HttpStatusCode.Unauthorized)
            {
                SetSession(null);
                throw new CloudException("Your session expired. Please sign in again.");
            }
            var renewed = await ReadSession(reply, ct);
            SetSession(renewed);
            return renewed.AccessToken;
        }
        finally { _refreshLock.Release(); }
    }

    // -- Presets ------------------------------------------------------------

    private sealed record SyncedRow(string Preset_id, JsonElement Data, bool Deleted,
        DateTimeOffset Updated_at);

    public async Task<IReadOnlyList<RemotePreset>> GetSyncedPresetsAsync(CancellationToken ct)
    {
        // The URL has no user filter; the rows returned are whatever the server yields for this
        // bearer token.
        var rows = await Get<List<SyncedRow>>(
            "rest/v1/synced_presets?select=preset_id,data,deleted,updated_at", ct);
        // Deleted rows come back as tombstones with null data, so callers can apply deletions.
        return rows.Select(r => new RemotePreset(r.Preset_id,
            r.Deleted ? null : PresetJson.Read(r.Data), r.Deleted, r.Updated_at)).ToList();
    }

    public async Task PutSyncedPresetsAsync(IReadOnlyCollection<RemotePreset> presets,
        CancellationToken ct)
    {
        // An empty batch sends no request and needs no sign-in.
        if (presets.Count == 0) return;
        var user = User ?? throw new CloudException("Sign in first.");
        // A deleted preset is written with an empty JSON object as its data.
        var rows = presets.Select(p => new
        {
            user_id = user.Id,
            preset_id = p.PresetId,
            data = (JsonNode?)(p.Data is null ? new JsonObject() : PresetJson.Write(p.Data)),
            deleted = p.Deleted,
            updated_at = p.UpdatedAt,
        });
        // on_conflict together with merge-duplicates turns the POST into an upsert on user_id and
        // preset_id, and return=minimal skips echoing the rows.
        await Send(HttpMethod.Post, "rest/v1/synced_presets?on_conflict=user_id,preset_id", rows, ct,
            prefer: "resolution=merge-duplicates,return=minimal");
    }

    // -- Community ----------------------------------------------------------

    private sealed record CommunityRow(Guid Id, string Name, string Description,
        string Effect_id, JsonElement Data, string[] Swatch, int Downloads,
        DateTimeOffset Created_at, Guid Author_id, string Author_name,
        bool Author_supporter = false);

    public async Task<IReadOnlyList<SharedPreset>> BrowseAsync(string search,
        CommunitySort sort, CancellationToken ct)
    {
        // The popular sort breaks ties in download count by the newest first.
        var order = sort == CommunitySort.Newest ? "created_at.desc" : "downloads.desc,created_at.desc";
        var url = $"rest/v1/community_presets?select=*&order={order}&limit=60";
        var term = SearchTerm(search);
        // ilike with stars on both sides is a case-insensitive contains match on the
        // already-filtered term.
        if (term is not null) url += "&name=ilike.*" + Uri.EscapeDataString(term) + "*";

        // Browsing works signed out; a token is still attached when a session exists.
        var rows = await Get<List<CommunityRow>>(url, ct, requireUser: false);
        // Rows whose data does not parse as a preset become null and are dropped by OfType.
        return rows.Select(r =>
        {
            var preset = PresetJson.Read(r.Data);
            return preset is null ? null
                : new SharedPreset(r.Id, r.Name, r.Description, r.Effect_id, preset,
                    r.Swatch, r.Downloads, r.Created_at, r.Author_id, r.Author_name,
                    r.Author_supporter);
        }).OfType<SharedPreset>().ToList();
    }

    /// <summary>
    /// At most the first eight swatch colours are sent, and the name and description are trimmed.
    /// </summary>
    public Task ShareAsync(Preset preset, IReadOnlyList<string> swatch, string description,
        CancellationToken ct) =>
        Send(HttpMethod.Post, "rest/v1/shared_presets", new
        {
            name = preset.Name.Trim(),
            description = description.Trim(),
            effect_id = preset.EffectId,
            data = PresetJson.Write(preset),
            swatch = swatch.Take(8).ToArray(),
        }, ct, prefer: "return=minimal");

    public Task DeleteSharedAsync(Guid id, CancellationToken ct) =>
        Send(HttpMethod.Delete, $"rest/v1/shared_presets?id=eq.{id}", null, ct);

    /// <summary>
    /// The server-side RPC does the increment, so the client never sends a count.
    /// </summary>
    public Task CountInstallAsync(Guid id, CancellationToken ct) =>
        Send(HttpMethod.Post, "rest/v1/rpc/count_install", new { p_id = id }, ct);

    public Task ReportAsync(Guid id, string reason, CancellationToken ct) =>
        Send(HttpMethod.Post, "rest/v1/preset_reports", new { shared_id = id, reason = reason.Trim() },
            ct, prefer: "return=minimal");

    // -- Supporter ----------------------------------------------------------

    private sealed record SupporterRow(DateTimeOffset? Until);
    private sealed record BadgeRow(bool Show_supporter_badge);

    /// <summary>
    /// Whether the signed-in user is a supporter and whether to show the badge; null when
    /// nobody is signed in or the read fails.
    /// </summary>
    public async Task<SupporterStatus?> GetSupportAsync(CancellationToken ct)
    {
        var user = User;
        if (user is null) return null;
        try
        {
            // The supporters query also has no user filter and reads the first row the server
            // returns.
            var support = await Get<List<SupporterRow>>("rest/v1/supporters?select=until", ct);
            var profile = await Get<List<BadgeRow>>(
                $"rest/v1/profiles?select=show_supporter_badge&id=eq.{user.Id}", ct);
            // A null Until means no end date, so the user is active; an Until in the past means
            // inactive.
            var active = support.Count > 0
                && (support[0].Until is null || support[0].Until > DateTimeOffset.UtcNow);
            // With no profile row, the badge defaults to visible.
            return new SupporterStatus(active, support.FirstOrDefault()?.Until,
                profile.FirstOrDefault()?.Show_supporter_badge ?? true);
        }
        // A failed read leaves the status unknown rather than breaking the caller.
        catch (CloudException) { return null; }
    }

    /// <summary>
    /// Signed out, this completes at once without a request.
    /// </summary>
    public Task SetBadgeVisibleAsync(bool visible, CancellationToken ct)
    {
        var user = User;
        return user is null ? Task.CompletedTask
            : Send(HttpMethod.Patch, $"rest/v1/profiles?id=eq.{user.Id}",
                new { show_supporter_badge = visible }, ct, "return=minimal");
    }

    /// <summary>
    /// Turns what somebody typed into a search the server will take. The words the user
    /// types end up inside a URL, so punctuation is dropped rather than escaped: it never
    /// was going to match a preset name, and what it can do instead is change the query.
    /// </summary>
    internal static string? SearchTerm(string search)
    {
        // For example, "neon, blue!" becomes "neon blue", and input made only of punctuation gives
        // null.
        if (string.IsNullOrWhiteSpace(search)) return null;
        var safe = SearchChars().Replace(search, "").Trim();
        // The term is capped at 40 characters.
        return safe.Length == 0 ? null : safe[..Math.Min(safe.Length, 40)];
    }

    /// <summary>
    /// Keeps letters, digits, spaces and hyphens and strips everything else.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N} \-]")]
    private static partial Regex SearchChars();

    // -- Wire ---------------------------------------------------------------

    private async Task<T> Get<T>(string url, CancellationToken ct, bool requireUser = true)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // A signed-in caller may trigger a refresh here, or a CloudException if the refresh token
        // was rejected.
        if (requireUser || _session is not null)
            req.Headers.Authorization = new("Bearer", await TokenAsync(ct));
        using var reply = await _http.SendAsync(req, ct);
        await EnsureOk(reply, ct);
        // A JSON null body would come back as null despite the non-null return type.
        return (await reply.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    private async Task Send(HttpMethod method, string url, object? body, CancellationToken ct,
        string? prefer = null)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new("Bearer", await TokenAsync(ct));
        if (prefer is not null) req.Headers.Add("Prefer", prefer);
        // When the body is null, as for DeleteSharedAsync, the request carries no content.
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        using var reply = await _http.SendAsync(req, ct);
        await EnsureOk(reply, ct);
    }

    private static async Task EnsureOk(HttpResponseMessage reply, CancellationToken ct)
    {
        if (reply.IsSuccessStatusCode) return;
        JsonObject? body = null;
        // A non-JSON error body is ignored, and the status-code message is used instead.
        try { body = await reply.Content.ReadFromJsonAsync<JsonObject>(Json, ct); }
        catch (JsonException) { }
        // For example, a 503 with no readable body gives "The MyRGB service answered 503."
        throw new CloudException(ErrorText(body) ?? $"The MyRGB service answered {(int)reply.StatusCode}. Please try again later.");
    }

    /// <summary>
    /// The three keys are tried in order, covering the differing error shapes of the auth and REST
    /// endpoints.
    /// </summary>
    private static string? ErrorText(JsonObject? body) =>
        body?["message"]?.GetValue<string>()
        ?? body?["msg"]?.GetValue<string>()
        ?? body?["error_description"]?.GetValue<string>();

    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including one passed into the
    /// constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
