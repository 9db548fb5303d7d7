/*
 * Syncs the user's presets with the cloud by comparing three views of each preset: the local
 * library, the remote copy, and the fingerprint stored when the two last agreed. SyncAsync loads
 * that per-user fingerprint map and fetches remote presets, then hands both to Plan, which works
 * out what to upload, save, delete and remember. It uploads first and only then changes local
 * presets and saves the new map. In the map, a 16-hex-character fingerprint from Hash means a live
 * preset, and an empty string means a deleted one.
 */
using System.Net.Http;
using System.Text.Json;
using MyRGB.Core.Presets;

namespace MyRGB.Cloud;

/// <summary>Two-way preset sync with a three-way merge against what we last saw.
/// A preset is only rewritten when it actually changed.</summary>
public sealed class PresetSync
{
    private readonly ICloud _cloud;
    private readonly PresetLibrary _library;
    private readonly string _stateDirectory;
    /// <summary>
    /// Lets only one sync run at a time, so two runs can't both read and rewrite the same state
    /// file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public PresetSync(ICloud cloud, PresetLibrary library, string stateDirectory)
    { _cloud = cloud; _library = library; _stateDirectory = stateDirectory; }

    /// <summary>When we last reconciled — for the Cloud page's "Last synced".</summary>
    public DateTimeOffset? LastSynced { get; private set; }

    /// <summary>Returns null on success, or a short reason on failure. Never throws.</summary>
    public async Task<string?> SyncAsync(CancellationToken ct = default)
    {
        // When no one is signed in, this counts as success and Synced is not raised.
        if (_cloud.User is not { } user) return null;
        try { await _gate.WaitAsync(ct); }
        catch (OperationCanceledException)
        {
            const string cancelled = "Sync was cancelled. Your presets will sync next time.";
            Synced?.Invoke(this, cancelled);
            return cancelled;
        }
        string? error = null;
        try
        {
            var state = LoadState(user.Id);
            var remote = (await _cloud.GetSyncedPresetsAsync(ct)).ToDictionary(r => r.PresetId);
            var plan = Plan(_library.UserPresets, remote, state, DateTimeOffset.UtcNow);

            // Uploading before any local change means a failed upload leaves the library and state
            // file untouched, so the next sync computes the same plan again.
            await _cloud.PutSyncedPresetsAsync(plan.Upload, ct);

            foreach (var p in plan.SaveLocally) _library.Save(p);
            foreach (var id in plan.DeleteLocally) _library.Delete(id);
            // The state is written only after every local save and delete has succeeded.
            SaveState(user.Id, plan.NewState);
            LastSynced = DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            error = ex is CloudException c ? c.Message
                : ex is IOException or UnauthorizedAccessException ? "Couldn't read or save your presets on this PC. They will sync next time."
                : "Couldn't reach the MyRGB service. Your presets will sync next time.";
        }
        finally { _gate.Release(); }

        Synced?.Invoke(this, error);
        return error;
    }

    public event EventHandler<string?>? Synced;

    internal sealed record SyncPlan(
        IReadOnlyCollection<RemotePreset> Upload,
        IReadOnlyCollection<Preset> SaveLocally,
        IReadOnlyCollection<string> DeleteLocally,
        Dictionary<string, string> NewState);

    internal static SyncPlan Plan(
        IReadOnlyList<Preset> local,
        IReadOnlyDictionary<string, RemotePreset> remote,
        IReadOnlyDictionary<string, string> lastSynced,
        DateTimeOffset now)
    {
        var upload = new List<RemotePreset>();
        var saveLocal = new List<Preset>();
        var deleteLocal = new List<string>();
        var newState = new Dictionary<string, string>();
        var localById = local.ToDictionary(p => p.Id);

        // Taking ids from all three sources means a preset missing from one side is still
        // reconciled, not skipped.
        foreach (var id in localById.Keys.Union(remote.Keys).Union(lastSynced.Keys))
        {
            localById.TryGetValue(id, out var l);
            remote.TryGetValue(id, out var r);
            var last = lastSynced.GetValueOrDefault(id);

            // A missing local preset with a known last fingerprint reads as "" (deleted here), and
            // one never synced reads as null. A missing remote preset reads as unchanged, and a
            // remote tombstone reads as "".
            var localHash = l is not null ? Hash(l) : last is null ? null : "";
            var remoteHash = r is null ? last : r.Deleted ? "" : Hash(r.Data!);
            var localChanged = localHash != last;
            var remoteChanged = remoteHash != last;

            // A local deletion of something remote never had is not a change.
            var winner = (localChanged, remoteChanged) switch
            {
                (false, false) => last,
                (true, false) => localHash,
                (false, true) => remoteHash,
                (true, true) => localHash == "" ? remoteHash : localHash,
            };
            if (winner is null) continue; // deleted from both sides

            // Pushes only when the remote copy doesn't already match the winner. A winning live
            // value here always came from the local preset.
            if (winner != remoteHash)
                upload.Add(winner == ""
                    ? new RemotePreset(id, null, true, now)        // keep the tombstone current
                    : new RemotePreset(id, l!, false, now));

            // A remote deletion removes the local preset only if one exists. Otherwise the remote
            // data is saved as a user preset.
            if (winner != localHash)
                if (winner == "") { if (l is not null) deleteLocal.Add(id); }
                else saveLocal.Add(r!.Data! with { BuiltIn = false });

            // Tombstones stay in the state as "", so the deletion reads as unchanged on later
            // syncs.
            newState[id] = winner;
        }

        return new SyncPlan(upload, saveLocal, deleteLocal, newState);
    }

    /// <summary>A stable fingerprint including every per-program setting, so an
    /// edit elsewhere always reads as "changed". Empty string is reserved for
    /// "deleted".</summary>
    internal static string Hash(Preset p)
    {
        // Settings are sorted case-insensitively and overrides are sorted by device id, so
        // reordering alone doesn't change the fingerprint.
        var canon = JsonSerializer.Serialize(new
        {
            p.Name,
            p.EffectId,
            Settings = p.Settings.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToArray(),
            Overrides = p.Overrides.OrderBy(o => o.DeviceId).Select(o => new
            {
                o.DeviceId,
                o.Off,
                o.EffectId,
                Settings = o.Settings.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToArray(),
            }),
        }, Json);
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canon));
        // Keeps the first 8 digest bytes as 16 hex characters. This is never empty, so it can't be
        // mistaken for the deleted marker.
        return Convert.ToHexStringLower(bytes)[..16];
    }

    private string StatePath(Guid user) => Path.Combine(_stateDirectory, $"sync-{user:N}.json");

    private Dictionary<string, string> LoadState(Guid user)
    {
        try
        {
            // A missing file, a null document or malformed JSON all give an empty state, so every
            // preset is treated as never synced.
            return File.Exists(StatePath(user))
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StatePath(user))) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }

    private void SaveState(Guid user, Dictionary<string, string> state)
    {
        Directory.CreateDirectory(_stateDirectory);
        File.WriteAllText(StatePath(user), JsonSerializer.Serialize(state));
    }
}
