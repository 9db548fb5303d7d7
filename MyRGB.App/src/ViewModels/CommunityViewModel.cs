using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;
using MyRGB.Cloud;
using MyRGB.Core;
using MyRGB.Core.Effects;
using MyRGB.Core.Presets;

namespace MyRGB.App.ViewModels;

/// <summary>
/// One gallery entry. The brush is computed here, once, rather than shoving hex strings at
/// the view and hoping some converter tidies them up.
/// </summary>
public sealed partial class SharedPresetViewModel : ObservableObject
{
    private readonly SharedPreset _shared;
    private readonly CommunityViewModel _owner;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _reporting;
    [ObservableProperty] private string _reportReason = "";

    public SharedPresetViewModel(SharedPreset shared, CommunityViewModel owner, bool isMine, EffectDefinition? effect)
    {
        _shared = shared;
        _owner = owner;
        IsMine = isMine;
        Effect = effect;
        Swatch = MakeBrush(_shared.Swatch);
    }

    public SharedPreset Shared => _shared;
    public string Name => _shared.Name;
    public string Author => "by " + _shared.AuthorName;
    public bool AuthorSupporter => _shared.AuthorSupporter;
    public string Description => _shared.Description;
    public bool HasDescription => _shared.Description.Length > 0;
    public string Downloads => _shared.Downloads == 1 ? "1 install" : $"{_shared.Downloads} installs";
    public bool IsMine { get; }
    public bool CanReport => !IsMine;

    /// <summary>
    /// A preset built with an effect this build doesn't have still arrives as valid data. It
    /// can be shown and even installed, but it will drive nothing, so the label says so.
    /// </summary>
    public bool Supported => Effect is not null;
    public string? Unsupported => Supported ? null : "Needs a newer version of MyRGB";

    public EffectDefinition? Effect { get; }
    public IReadOnlyDictionary<string, string> Settings => _shared.Data.Settings;
    public IBrush Swatch { get; }

    [RelayCommand(CanExecute = nameof(Supported))]
    private Task Install() => _owner.Install(this);

    [RelayCommand]
    private Task Remove() => _owner.Remove(this);

    [RelayCommand]
    private void AskReport() => Reporting = true;

    [RelayCommand]
    private void CancelReport() => Reporting = false;

    [RelayCommand]
    private async Task SendReport()
    {
        // The form closes before the request so a second click cannot send the same report twice
        // while it is in flight.
        Reporting = false;
        // A blank reason still sends a report, labelled with the generic reason.
        await _owner.Report(this, string.IsNullOrWhiteSpace(ReportReason) ? "Inappropriate" : ReportReason);
    }

    internal static IBrush MakeBrush(IReadOnlyList<string> hex)
    {
        // A swatch entry that fails to parse becomes black rather than being dropped, so the stops
        // keep their positions relative to the other colours.
        var colors = hex.Select(h => Rgb.TryParse(h, out var c) ? Color.FromRgb(c.R, c.G, c.B) : Colors.Black).ToList();
        if (colors.Count == 0) return Brushes.Black;
        if (colors.Count == 1) return new SolidColorBrush(colors[0]);

        // Relative start and end at mid-height make a left-to-right gradient that fits any swatch
        // size.
        var brush = new LinearGradientBrush { StartPoint = new(0, 0.5, RelativeUnit.Relative), EndPoint = new(1, 0.5, RelativeUnit.Relative) };
        for (int i = 0; i < colors.Count; i++)
            brush.GradientStops.Add(new GradientStop(colors[i], (double)i / (colors.Count - 1)));
        return brush;
    }
}

/// <summary>
/// The Community tab. Everything here talks to ElnoTro' servers, so every path through it
/// has to survive the service being down, slow, or simply not there yet.
/// </summary>
public sealed partial class CommunityViewModel : ObservableObject
{
    private readonly AppHost _host;
    private readonly AccountViewModel _account;
    private CancellationTokenSource? _searchDebounce;
    // Counts loads, so only the latest one fills the list when an earlier, slower one answers last.
    private int _loads;

    public ObservableCollection<SharedPresetViewModel> Items { get; } = [];
    public ObservableCollection<Preset> Shareable { get; } = [];
    public IReadOnlyList<string> SortOptions { get; } = ["Most popular", "Newest"];

    [ObservableProperty] private bool _isLoading;
    /// <summary>Once the first load has come back, so "nothing here yet" is not the default look of the page.</summary>
    [ObservableProperty] private bool _loadedOnce;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _sort = "Most popular";
    [ObservableProperty] private string _status = "";

    // --- Sharing one of your own presets ---
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShareCommand))] private Preset? _toShare;
    [ObservableProperty] private string _shareDescription = "";
    [ObservableProperty] private string _shareStatus = "";

    public CommunityViewModel(AppHost host, AccountViewModel account)
    {
        _host = host;
        _account = account;
        account.SignedInChanged += () =>
        {
            OnPropertyChanged(nameof(IsSignedIn));
            RefreshShareable();
            _ = Load();
        };
        host.Presets.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshShareable);
        RefreshShareable();
    }

    /// <summary>Masthead, sort controls and load errors matter to everyone, so the page is shown to visitors too.</summary>
    public bool IsSignedIn => _host.Cloud.User is not null;
    public bool HasShareable => Shareable.Count > 0;
    public bool IsEmpty => LoadedOnce && Items.Count == 0 && !IsLoading;

    /// <summary>
    /// Typing in the search box should not fire a request per keystroke. Waits for a pause
    /// and cancels whatever was in flight before.
    /// </summary>
    partial void OnSearchChanged(string value) => Debounced();
    partial void OnSortChanged(string value) => _ = Load();

    private void Debounced()
    {
        var cts = new CancellationTokenSource();
        // Swapping atomically means exactly one pending delay owns the field; the one it replaces
        // is cancelled so only the last keystroke's timer can trigger a load.
        var previous = Interlocked.Exchange(ref _searchDebounce, cts);
        previous?.Cancel();
        _ = Task.Delay(400, cts.Token).ContinueWith(t =>
        {
            // The delay finishes on a pool thread, but Load touches bound collections, so it is
            // posted back to the UI thread.
            if (!t.IsCanceled) Dispatcher.UIThread.Post(() => _ = Load());
        }, TaskScheduler.Default);
    }

    [RelayCommand]
    public async Task Load()
    {
        // With no service configured the page keeps whatever it shows and never reports an error.
        if (!_host.Cloud.IsConfigured) return;

        var load = ++_loads;
        IsLoading = true;
        Status = "";
        try
        {
            var sort = Sort == "Newest" ? CommunitySort.Newest : CommunitySort.Popular;
            var page = await _host.Cloud.BrowseAsync(Search, sort);
            if (load != _loads) return;
            // Clearing only after the request succeeds leaves the previous results visible when
            // the service fails.
            Items.Clear();
            foreach (var preset in page)
                Items.Add(new SharedPresetViewModel(preset, this, isMine: _host.Cloud.User?.Id == preset.AuthorId, _host.Effects.Find(preset.EffectId)));
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
        {
            if (load != _loads) return;
            Status = ex is CloudException c ? c.Message : "Couldn't reach the MyRGB service. Check your internet connection.";
        }
        finally
        {
            if (load == _loads)
                IsLoading = false;
            // Set even on failure, so an empty list after an error counts as loaded rather than as
            // the initial blank state.
            LoadedOnce = true;
            // IsEmpty is computed, so it has to be raised by hand once its inputs have settled.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    internal async Task Install(SharedPresetViewModel item)
    {
        // Installing takes a copy with a fresh local id rather than handing out whatever id
        // happens to be stored in the cloud. That way two people installing the same shared
        // preset get two independent presets instead of fighting over one.
        var local = item.Shared.Data with { Id = PresetLibrary.NewId(item.Shared.Name), Name = item.Shared.Name, BuiltIn = false };
        // The preset is saved before it is activated, since activation looks it up by id.
        _host.Presets.Save(local);
        _host.Lights.ActivatePreset(local.Id);
        item.Status = "Added to your presets and playing now.";

        // The local copy is kept whether or not the install count reaches the service.
        if (IsSignedIn)
        {
            try { await _host.Cloud.CountInstallAsync(item.Shared.Id); }
            catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException) { /* the count is cosmetic */ }
        }
    }

    internal async Task Remove(SharedPresetViewModel item)
    {
        try
        {
            await _host.Cloud.DeleteSharedAsync(item.Shared.Id);
            // The entry leaves the list only once the service confirms the delete; on failure it
            // stays with the error shown.
            Items.Remove(item);
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
        {
            item.Status = ex.Message;
        }
    }

    internal async Task Report(SharedPresetViewModel item, string reason)
    {
        try
        {
            await _host.Cloud.ReportAsync(item.Shared.Id, reason);
            item.Status = "Thanks. ElnoTro will take a look.";
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
        {
            item.Status = ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanShare))]
    private async Task Share()
    {
        if (ToShare is not { } preset) return;
        ShareStatus = "Sharing…";
        try
        {
            // The swatch is sampled to five colours and sent as hex strings, the same form
            // MakeBrush parses back.
            var swatch = PresetLibrary.Swatch(preset, _host.Effects, 5).Select(c => c.ToHex()).ToArray();
            await _host.Cloud.ShareAsync(preset, swatch, ShareDescription);
            ShareStatus = $"\"{preset.Name}\" is now in the community gallery.";
            ShareDescription = "";
            // Reloading makes the newly shared preset appear in the gallery without a manual
            // refresh.
            await Load();
        }
        catch (Exception ex) when (ex is CloudException or HttpRequestException or TaskCanceledException)
        {
            ShareStatus = ex is CloudException c ? c.Message : "Couldn't reach the MyRGB service.";
        }
    }

    private bool CanShare() => ToShare is not null && IsSignedIn;

    private void RefreshShareable()
    {
        // Only the id is remembered, because clearing the collection may null out the current
        // selection.
        var keep = ToShare?.Id;
        Shareable.Clear();
        foreach (var p in _host.Presets.UserPresets) Shareable.Add(p);
        // Keep the previous choice so a save elsewhere does not yank the picker around.
        ToShare = Shareable.FirstOrDefault(p => p.Id == keep) ?? Shareable.FirstOrDefault();
        OnPropertyChanged(nameof(HasShareable));
        // CanShare also depends on sign-in state, which raises no change of its own, so the
        // command is refreshed here too.
        ShareCommand.NotifyCanExecuteChanged();
    }
}
