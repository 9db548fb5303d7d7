/*
 * Drives the Account tab from the cloud client, the sync service and the settings held by AppHost.
 * Cloud user changes and sync results arrive as events and are posted to the UI thread. There,
 * Refresh re-announces every property derived from the current user and reloads supporter status.
 * Commands start sign-in, sign-out, sync and account deletion, and turn cloud or network failures
 * into Status text. Supporter status fills the badge controls, guarded so that loading a value is
 * never sent back to the server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;
using MyRGB.Cloud;

namespace MyRGB.App.ViewModels;

/// <summary>
/// The Account tab. Shows the sign-in options when the visitor is signed out and their
/// identity, sync state, and the delete-my-data control when they are signed in.
/// </summary>
public sealed partial class AccountViewModel : ObservableObject
{
    private readonly AppHost _host;
    /// <summary>
    /// Source of the latest sign-in attempt, compared by reference so that a finishing attempt can
    /// tell whether it is still current.
    /// </summary>
    private CancellationTokenSource? _signIn;

    public AccountViewModel(AppHost host)
    {
        _host = host;
        _syncPresets = host.Settings.SyncPresets;

        // A null error from Synced means success and shows the local time in short format, such as
        // "Synced 14:05".
        host.Cloud.UserChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        host.Sync.Synced += (_, error) => Dispatcher.UIThread.Post(() =>
            SyncStatus = error ?? $"Synced {System.DateTime.Now:t}");

        // Each button's command captures its own provider, so clicking it signs in with that
        // provider's Id.
        Providers = SignInProvider.All
            .Select(p => new ProviderButton(p.Name, new AsyncRelayCommand(() => SignIn(p.Id))))
            .ToList();

        LoadSupport();
    }

    /// <summary>Raised when the signed-in user changes.</summary>
    public event System.Action? SignedInChanged;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _syncStatus = "";
    [ObservableProperty] private bool _syncPresets;
    [ObservableProperty] private bool _confirmingDelete;

    // Supporter status, for the badge opt-out.
    [ObservableProperty] private bool _isSupporter;
    [ObservableProperty] private string _supporterText = "";
    [ObservableProperty] private bool _showBadge = true;

    public bool IsConfigured => _host.Cloud.IsConfigured;
    public bool IsSignedIn => _host.Cloud.User != null;
    /// <summary>
    /// False when the cloud is not configured, so the sign-in options stay hidden even with nobody
    /// signed in.
    /// </summary>
    public bool IsSignedOut => IsConfigured && !IsSignedIn;

    public string DisplayName => _host.Cloud.User?.DisplayName ?? "";
    public string Email => _host.Cloud.User?.Email ?? "";
    /// <summary>
    /// "ada" gives "A"; an empty display name gives "?".
    /// </summary>
    public string Initial => DisplayName.Length > 0 ? char.ToUpperInvariant(DisplayName[0]).ToString() : "?";
    /// <summary>
    /// Capitalises only the first letter of the provider, so "github" reads "Signed in with
    /// Github".
    /// </summary>
    public string ProviderText => _host.Cloud.User?.Provider is { } p
        ? $"Signed in with {char.ToUpperInvariant(p[0])}{p.Substring(1)}"
        : "";

    public IReadOnlyList<ProviderButton> Providers { get; }

    private async Task SignIn(string provider)
    {
        // Cancels any earlier attempt before this one becomes current, so only one browser sign-in
        // is awaited at a time.
        _signIn?.Cancel();
        var attempt = _signIn = new CancellationTokenSource();
        IsBusy = true;
        Status = "Finish signing in in your browser…";
        try
        {
            await _host.Cloud.SignInAsync(provider, _signIn.Token);
            if (attempt == _signIn) Status = "";
        }
        // An attempt that a newer one replaced leaves Status and IsBusy to that one.
        catch (System.OperationCanceledException)
        {
            if (attempt == _signIn) Status = "";
        }
        catch (CloudException e)
        {
            if (attempt == _signIn) Status = e.Message;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            if (attempt == _signIn) Status = "Couldn't reach the MyRGB service. Check your internet connection.";
        }
        finally
        {
            if (attempt == _signIn) IsBusy = false;
        }
    }

    [RelayCommand]
    private void CancelSignIn()
    {
        // _signIn is left in place, so the cancelled attempt still counts as current and its own
        // handlers clear Status and IsBusy again.
        _signIn?.Cancel();
        IsBusy = false;
        Status = "";
    }

    [RelayCommand]
    private async Task SignOut()
    {
        await _host.Cloud.SignOutAsync();
        Status = "Signed out. Your presets stay on this PC.";
    }

    [RelayCommand]
    private async Task SyncNow()
    {
        // Stays until the Synced event replaces it with a time or an error.
        SyncStatus = "Syncing…";
        await _host.Sync.SyncAsync();
    }

    [RelayCommand]
    private void AskDelete() => ConfirmingDelete = true;

    [RelayCommand]
    private void CancelDelete() => ConfirmingDelete = false;

    [RelayCommand]
    private async Task DeleteAccount()
    {
        // The confirmation closes before the request, whatever its outcome.
        ConfirmingDelete = false;
        try
        {
            await _host.Cloud.DeleteAccountAsync();
            Status = "Your account and everything stored with it have been deleted. Your presets stay on this PC.";
        }
        catch (CloudException e)
        {
            Status = e.Message;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            Status = "Couldn't reach the MyRGB service. Please try again.";
        }
    }

    private void Refresh()
    {
        // These properties are computed from Cloud.User and have no backing fields, so they must
        // be announced by name.
        foreach (var p in new[] { nameof(IsSignedIn), nameof(IsSignedOut), nameof(DisplayName),
            nameof(Email), nameof(Initial), nameof(ProviderText) })
            OnPropertyChanged(p);

        SignedInChanged?.Invoke();
        LoadSupport();
    }

    /// <summary>
    /// Saves the toggle, and switching it on also schedules a sync with zero delay.
    /// </summary>
    partial void OnSyncPresetsChanged(bool value)
    {
        _host.Settings.SyncPresets = value;
        _host.ScheduleSave();
        if (value) _host.ScheduleSync(System.TimeSpan.Zero);
    }

    // --- Supporter ---

    public IReadOnlyList<LinkButton> SupportLinks { get; } =
        Funding.Links.Select(l => new LinkButton($"Support on {l.Name}",
            new RelayCommand(() => OpenLink(l.Url)))).ToList();

    public bool HasSupportLinks => SupportLinks.Count > 0;

    /// <summary>
    /// When signed out or offline, status stays null and everything resets to defaults: not a
    /// supporter, badge shown, no text.
    /// </summary>
    public async Task LoadSupport()
    {
        SupporterStatus? status = null;
        try { if (_host.Cloud.User != null) status = await _host.Cloud.GetSupportAsync(); }
        catch (System.Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException) { /* offline or timed out: show nothing rather than wrong info */ }

        // Stops OnShowBadgeChanged from sending the loaded value back to the server.
        _loadingSupport = true;
        IsSupporter = status?.Active ?? false;
        ShowBadge = status?.ShowBadge ?? true;
        // An active supporter with no end date gets only the thank-you sentence.
        SupporterText = status is { Active: true }
            ? status.Until is { } until
                ? $"Thank you for supporting MyRGB. Your supporter perks run until {until.LocalDateTime:d}."
                : "Thank you for supporting MyRGB."
            : "";
        _loadingSupport = false;
    }

    partial void OnShowBadgeChanged(bool value)
    {
        if (_loadingSupport) return;
        // Only a faulted save posts a message; the toggle itself keeps the new value.
        _ = _host.Cloud.SetBadgeVisibleAsync(value).ContinueWith(t =>
            Dispatcher.UIThread.Post(() => Status = "Couldn't save your badge setting. Please try again."),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private bool _loadingSupport;

    internal static void OpenLink(string url)
    {
        // Any failure to open the browser is swallowed.
        try { Browser.Open(url); }
        catch (System.Exception) { /* the link stays visible on the page; nothing else to do */ }
    }
}
