/*
 * Holds a working copy of one preset: a shared base effect with its settings, plus per-device
 * overrides that either switch a device off or give it its own effect and settings. The user picks
 * a target, which is all devices or one device, sets that device's mode, picks effects and tunes
 * parameters. RefreshEditor rebuilds the mode, effect and parameter list from that state, with
 * _loading silencing the change handlers while it does so. Each parameter edit is written into the
 * current settings dictionary, sent to the engine live and previewed as a "draft" preset. Save and
 * SaveAsNew store a deep copy of the state and activate it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;
using MyRGB.Core.Effects;
using MyRGB.Core.Engine;
using MyRGB.Core.Presets;

namespace MyRGB.App.ViewModels;

public sealed partial class StudioViewModel : ObservableObject
{
    /// <summary>
    /// These strings are both the labels offered in Modes and the keys matched by the switches in
    /// TargetHint, SettingsHint and OnTargetModeChanged, so rewording one changes all of them.
    /// </summary>
    public const string FollowMode = "Follow main effect";
    public const string OwnMode = "Own effect";
    public const string OffMode = "Off";

    private readonly AppHost _host;
    /// <summary>
    /// Id of the user preset being edited; null for built-ins, the draft or before any load, which
    /// makes Save mint a new id.
    /// </summary>
    private string? _editingId;
    /// <summary>
    /// Set while RefreshEditor writes TargetMode and SelectedEffect from stored state, so their
    /// handlers do not mistake it for a user edit and rewrite overrides.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDeviceTarget))]
    [NotifyPropertyChangedFor(nameof(ShowEffectEditor))]
    [NotifyPropertyChangedFor(nameof(TargetHint))]
    private TargetItem _selectedTarget;

    [ObservableProperty] private EffectItem? _selectedEffect;

    private string _baseEffectId = "rainbow-wave";
    private Dictionary<string, string> _baseSettings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A device with no entry follows the base effect; an entry either has Off set or carries its
    /// own EffectId and Settings.
    /// </summary>
    private readonly Dictionary<string, DeviceOverride> _overrides = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowEffectEditor))]
    [NotifyPropertyChangedFor(nameof(TargetHint))] private string _targetMode = FollowMode;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAsNewCommand))]
    private string _presetName = "My preset";
    [ObservableProperty] private string _status = "";

    public StudioViewModel(AppHost host)
    {
        _host = host;

        Effects = new ObservableCollection<EffectItem>(host.Effects.All
            .OrderBy(e => e.Category)
            .ThenBy(e => e.Name)
            .Select(e => new EffectItem(e)));

        // Index 0 is always this null-device target; SetDevices keeps it and Load selects it.
        Targets.Add(new TargetItem(null, "All devices"));
        // Writing the field directly skips the generated change handler, so no editor refresh runs
        // during construction.
        _selectedTarget = Targets[0];
    }

    public ObservableCollection<EffectItem> Effects { get; }
    public ObservableCollection<TargetItem> Targets { get; } = [];
    public ObservableCollection<ParameterViewModel> Parameters { get; } = [];
    public IReadOnlyList<string> Modes { get; } = [FollowMode, OwnMode, OffMode];

    public string TargetHint => !IsDeviceTarget
        ? "These settings apply to every device. Choose a single device to give it a look of its own."
        : TargetMode switch
        {
            OwnMode => "This device runs its own effect. Pick one on the left and tune it below.",
            OffMode => "This device stays dark while this preset plays.",
            _ => "This device shows the main effect, like everything else.",
        };

    public bool IsDeviceTarget => SelectedTarget.DeviceId != null;

    /// <summary>A device that follows the main effect has nothing of its own to edit.</summary>
    public bool ShowEffectEditor => !IsDeviceTarget || TargetMode == OwnMode;

    public bool IsEditingUserPreset => _editingId != null;
    public bool HasLoaded { get; private set; }

    public void SetDevices(IEnumerable<(string Id, string Name)> devices)
    {
        // Remembered so the same device stays selected after the list is rebuilt; if it is gone,
        // selection falls back to all devices.
        var current = SelectedTarget.DeviceId;
        while (Targets.Count > 1) Targets.RemoveAt(1);
        foreach (var (id, name) in devices) Targets.Add(new TargetItem(id, name));
        SelectedTarget = Targets.FirstOrDefault(t => t.DeviceId == current) ?? Targets[0];
    }

    public void Load(Preset preset)
    {
        HasLoaded = true;
        _baseEffectId = preset.EffectId;
        // A copy, so base edits never write into the passed preset's Settings.
        _baseSettings = new Dictionary<string, string>(preset.Settings, StringComparer.OrdinalIgnoreCase);
        _overrides.Clear();
        foreach (var o in preset.Overrides) _overrides[o.DeviceId] = o;

        // Built-ins are inventory: keep them, but as a copy.
        _editingId = preset.BuiltIn || preset.Id == "draft" ? null : preset.Id;
        // A built-in named "Sunset" becomes "My Sunset", which Save then stores under a new id.
        PresetName = preset.BuiltIn ? $"My {preset.Name}" : preset.Name;
        OnPropertyChanged(nameof(IsEditingUserPreset));

        // If all devices was already selected, the setter may not fire its handler, hence the
        // explicit RefreshEditor call that follows.
        SelectedTarget = Targets[0];
        RefreshEditor();
        ApplyDraft();

        Status = preset.BuiltIn
            ? "Editing a copy of a built-in preset."
            : $"Editing \"{preset.Name}\".";
    }

    private void RefreshEditor()
    {
        _loading = true;
        try
        {
            var id = SelectedTarget.DeviceId;
            if (id != null)
            {
                _overrides.TryGetValue(id, out var o);
                // No override gives Follow, an Off override gives Off, any other override gives
                // Own; for all devices TargetMode is left unchanged.
                TargetMode = o == null ? FollowMode : o.Off ? OffMode : OwnMode;
            }

            // Null when the effect id is not in the catalog.
            SelectedEffect = Effects.FirstOrDefault(e => e.Definition.Id == CurrentEffectId());
        }
        finally
        {
            _loading = false;
        }

        // Runs after _loading is cleared and reads the TargetMode and SelectedEffect just set.
        RebuildParameters();
    }

    /// <summary>What this target runs: its own effect when it has one, the main effect otherwise.</summary>
    private string CurrentEffectId()
    {
        var id = SelectedTarget.DeviceId;
        // An Off override has no EffectId, so such a device reports the base effect.
        if (id != null && _overrides.TryGetValue(id, out var o) && o.EffectId != null) return o.EffectId;
        return _baseEffectId;
    }

    private Dictionary<string, string> CurrentSettings()
    {
        var id = SelectedTarget.DeviceId;

        // Returns the live dictionary rather than a copy, so writers change the override or the
        // base state directly.
        return id != null
            && _overrides.TryGetValue(id, out var o)
            && o.EffectId != null
            ? o.Settings
            : _baseSettings;
    }

    private void RebuildParameters()
    {
        Parameters.Clear();
        // Empty when the device follows or is off, or when the effect id is unknown; a key missing
        // from settings shows the spec's default.
        if (ShowEffectEditor && _host.Effects.Find(CurrentEffectId()) is { } definition)
        {
            var settings = CurrentSettings();
            foreach (var spec in definition.Parameters)
                Parameters.Add(ParameterViewModel.Create(
                    spec,
                    settings.GetValueOrDefault(spec.Key) ?? spec.DefaultValue,
                    OnParameterChanged));
        }

        NotifySettingsHeader();
    }

    /// <summary>The settings header speaks about whatever is being tuned: a device's own effect, or the shared one.</summary>
    private void NotifySettingsHeader()
    {
        OnPropertyChanged(nameof(SettingsTitle));
        OnPropertyChanged(nameof(SettingsDescription));
        OnPropertyChanged(nameof(HasParameters));
        OnPropertyChanged(nameof(SettingsHint));
        OnPropertyChanged(nameof(PreviewSettings));
    }

    /// <summary>A copy of the settings being tuned, new on each edit, so the Studio's preview redraws.</summary>
    public IReadOnlyDictionary<string, string> PreviewSettings => new Dictionary<string, string>(CurrentSettings(), StringComparer.OrdinalIgnoreCase);

    public string SettingsTitle => ShowEffectEditor && SelectedEffect is { } e ? e.Name : "Settings";
    public string SettingsDescription => ShowEffectEditor ? SelectedEffect?.Description ?? "" : "";
    public bool HasParameters => Parameters.Count > 0;

    /// <summary>
    /// When the editor is visible, the hint is the no-parameters text.
    /// </summary>
    public string SettingsHint => !ShowEffectEditor ? TargetMode switch
    {
        OffMode => "This device is dark while this preset plays.",
        _ => "This device follows the main effect. Choose \"Own effect\" to tune it on its own.",
    } : "This effect has nothing to tune. It looks the same every time.";

    private void OnParameterChanged(string key, string value)
    {
        var settings = CurrentSettings();
        settings[key] = value;
        OnPropertyChanged(nameof(PreviewSettings));

        var deviceId = SelectedTarget.DeviceId;
        // A device with an override gets its own live update; any other edit targets the shared
        // effect through a null device id.
        _host.Engine.UpdateLiveSettings(
            deviceId is not null && _overrides.ContainsKey(deviceId) ? deviceId : null,
            new EffectSettings(settings));

        // While the draft is already active the live update is enough; otherwise the whole draft
        // is previewed so the edit shows.
        if (_host.Engine.ActivePreset?.Id != "draft")
            ApplyDraft();
    }

    /// <summary>
    /// Settings are copied for the base and every override, so the built preset shares no
    /// dictionary with the editor.
    /// </summary>
    private Preset BuildPreset(string id) => new()
    {
        Id = id,
        Name = PresetName.Trim(),
        EffectId = _baseEffectId,
        Settings = new Dictionary<string, string>(_baseSettings, StringComparer.OrdinalIgnoreCase),
        Overrides = _overrides.Values
            .Select(o => o with { Settings = new Dictionary<string, string>(o.Settings, StringComparer.OrdinalIgnoreCase) })
            .ToList(),
    };

    /// <summary>
    /// Uses the untrimmed name with an "(unsaved)" suffix, under the fixed "draft" id.
    /// </summary>
    private void ApplyDraft() => _host.Lights.Preview(BuildPreset("draft") with { Name = PresetName + " (unsaved)" });

    /// <summary>
    /// Whitespace-only names disable both save commands; each PresetName change re-evaluates them.
    /// </summary>
    private bool CanSave() => !string.IsNullOrWhiteSpace(PresetName);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save() => Store(_editingId ?? PresetLibrary.NewId(PresetName));

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void SaveAsNew() => Store(PresetLibrary.NewId(PresetName));

    [RelayCommand]
    private void Revert()
    {
        // Switches the lights back to the active stored preset but leaves the editor state
        // untouched.
        var id = _host.Settings.ActivePresetId;
        if (id != null && _host.Presets.Find(id) is { } preset)
        {
            _host.Lights.ActivatePreset(preset.Id);
            Status = $"Back to \"{preset.Name}\". Unsaved changes are kept here.";
        }
    }

    private void Store(string id)
    {
        var stored = _host.Presets.Save(BuildPreset(id));
        // From now on Save overwrites this stored preset.
        _editingId = stored.Id;
        OnPropertyChanged(nameof(IsEditingUserPreset));
        _host.Lights.ActivatePreset(stored.Id);
        Status = $"Saved \"{stored.Name}\".";
    }

    partial void OnSelectedTargetChanged(TargetItem value) => RefreshEditor();

    partial void OnTargetModeChanged(string value)
    {
        // Ignored while loading and when the target is all devices.
        if (_loading || SelectedTarget.DeviceId is not { } id)
            return;

        _overrides.TryGetValue(id, out var previous);
        switch (value)
        {
            case OffMode:
                _overrides[id] = new DeviceOverride { DeviceId = id, Off = true };
                break;

            case OwnMode:
                // An existing override's effect is kept, falling back to the base effect; settings
                // come from the previous override or a copy of the base settings, so the device
                // starts out looking like the main effect.
                _overrides[id] = new DeviceOverride
                {
                    DeviceId = id,
                    EffectId = previous?.EffectId ?? _baseEffectId,
                    Settings = previous?.Settings ?? new Dictionary<string, string>(_baseSettings, StringComparer.OrdinalIgnoreCase),
                };
                break;

            default:
                // Follow just drops the override.
                _overrides.Remove(id);
                break;
        }

        RefreshEditor();
        ApplyDraft();
    }

    partial void OnSelectedEffectChanged(EffectItem? value)
    {
        if (_loading || value == null)
            return;

        // A device's effect is its own; the rest keep the shared one and its settings.
        if (SelectedTarget.DeviceId is { } deviceId)
        {
            // A device without an override ignores the pick, and re-picking the same effect keeps
            // its settings.
            if (!_overrides.TryGetValue(deviceId, out var o) || o.EffectId == value.Definition.Id)
                return;

            // A new effect starts with empty settings, so its parameters show their defaults.
            _overrides[deviceId] = o with
            {
                EffectId = value.Definition.Id,
                Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            };
        }
        else
        {
            if (_baseEffectId == value.Definition.Id)
                return;

            _baseEffectId = value.Definition.Id;
            // The shared effect also starts from empty settings.
            _baseSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        RebuildParameters();
        ApplyDraft();
    }
}
