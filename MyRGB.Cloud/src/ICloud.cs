using MyRGB.Core.Presets;

namespace MyRGB.Cloud;

/// <summary>Community browse ordering.</summary>
public enum CommunitySort
{
    /// <summary>
    /// As the first member, Popular is the default value of CommunitySort.
    /// </summary>
    Popular,
    Newest,
}

/// <summary>
/// Sign-in, settings sync and community presets. Asynchronous, raising
/// <see cref="UserChanged"/> when sign-in state changes.
/// </summary>
public interface ICloud
{
    /// <summary>Whether the cloud service is configured in this build.</summary>
    bool IsConfigured { get; }

    /// <summary>The current account, or null when signed out.</summary>
    CloudUser? User { get; }

    /// <summary>
    /// Raised whenever sign-in state changes; read User in the handler, which is null after
    /// sign-out.
    /// </summary>
    event EventHandler? UserChanged;

    /// <summary>Sign in via the named provider.</summary>
    Task SignInAsync(string provider, CancellationToken ct);

    /// <summary>Sign out.</summary>
    Task SignOutAsync();

    /// <summary>Delete the account.</summary>
    Task DeleteAccountAsync(CancellationToken ct = default);

    /// <summary>The synced presets saved for this account.</summary>
    Task<IReadOnlyList<RemotePreset>> GetSyncedPresetsAsync(CancellationToken ct);

    /// <summary>Replace the synced presets.</summary>
    Task PutSyncedPresetsAsync(IReadOnlyCollection<RemotePreset> presets, CancellationToken ct);

    /// <summary>A page of community presets.</summary>
    Task<IReadOnlyList<SharedPreset>> BrowseAsync(string? search, CommunitySort sort, CancellationToken ct = default);

    /// <summary>Share a copy of <paramref name="preset"/> with a genre swatch.</summary>
    Task ShareAsync(Preset preset, IReadOnlyList<string> swatch, string description, CancellationToken ct = default);

    /// <summary>Delete one of this account's shares.</summary>
    Task DeleteSharedAsync(Guid id, CancellationToken ct = default);

    /// <summary>Record that this preset was installed.</summary>
    Task CountInstallAsync(Guid id, CancellationToken ct = default);

    /// <summary>Report a shared preset for moderation.</summary>
    Task ReportAsync(Guid id, string reason, CancellationToken ct = default);

    /// <summary>Get this account's supporter status.</summary>
    Task<SupporterStatus> GetSupportAsync(CancellationToken ct = default);

    /// <summary>Show or hide the supporter badge next to this account's community presets.</summary>
    Task SetBadgeVisibleAsync(bool visible, CancellationToken ct = default);
}
