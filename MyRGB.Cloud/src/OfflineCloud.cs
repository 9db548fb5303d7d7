using MyRGB.Core.Presets;

namespace MyRGB.Cloud;

/// <summary>
/// What Cloud gets on a build without the cloud backend: you stay perfectly local, every
/// sign-in and sync call simply reports that it's unavailable. Same contract as the real
/// client, so no caller has to special-case it – the sync loop wakes up, tries, learns
/// nothing's there, and goes back to sleep.
/// </summary>
public sealed class OfflineCloud : ICloud
{
    /// <summary>
    /// A new exception is built on every call, so no instance is ever shared between throws.
    /// </summary>
    private static CloudException Unavailable() => new("Accounts aren't available in this version of MyRGB.");

    public bool IsConfigured => false;
    public CloudUser? User => null;
    /// <summary>
    /// Handlers are dropped because User is always null and never changes, so there is nothing to
    /// raise.
    /// </summary>
    public event EventHandler? UserChanged { add { } remove { } }

    /// <summary>
    /// These throw when the method is called, before any Task exists, so the error surfaces at the
    /// call rather than only when awaited.
    /// </summary>
    public Task SignInAsync(string provider, CancellationToken ct) => throw Unavailable();
    /// <summary>
    /// Signing out always succeeds as a no-op, since no user is ever signed in.
    /// </summary>
    public Task SignOutAsync() => Task.CompletedTask;
    public Task DeleteAccountAsync(CancellationToken ct) => throw Unavailable();
    public Task<IReadOnlyList<RemotePreset>> GetSyncedPresetsAsync(CancellationToken ct) => throw Unavailable();
    public Task PutSyncedPresetsAsync(IReadOnlyCollection<RemotePreset> presets, CancellationToken ct) =>
        throw Unavailable();

    public Task<IReadOnlyList<SharedPreset>> BrowseAsync(string? search, CommunitySort sort, CancellationToken ct) =>
        throw Unavailable();
    public Task ShareAsync(Preset preset, IReadOnlyList<string> swatch, string? description, CancellationToken ct) =>
        throw Unavailable();
    public Task DeleteSharedAsync(Guid id, CancellationToken ct) => throw Unavailable();
    public Task CountInstallAsync(Guid id, CancellationToken ct) => throw Unavailable();
    public Task ReportAsync(Guid id, string reason, CancellationToken ct) => throw Unavailable();
    /// <summary>
    /// Returns null rather than throwing, so supporter status reads as absent without an error.
    /// </summary>
    public Task<SupporterStatus?> GetSupportAsync(CancellationToken ct) => Task.FromResult<SupporterStatus?>(null);
    public Task SetBadgeVisibleAsync(bool visible, CancellationToken ct) => Task.CompletedTask;
}
