using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;
using MyRGB.Core.Sensors;

namespace MyRGB.App.ViewModels;

/// <summary>
/// One row of the Fans page: which speed a fan runs at, and the temperature it
/// follows when that speed is a curve.
///
/// Every change to it is written straight back through
/// <see cref="AppHost.SetFan"/>.
/// </summary>
public sealed partial class FanRowViewModel : ObservableObject
{
    public const string AutoMode = "Automatic";
    public const string FixedMode = "Fixed speed";
    public const string CurveMode = "Custom curve";

    public static IReadOnlyList<string> Modes { get; } = new[] { AutoMode, FixedMode, CurveMode };
    public IReadOnlyList<string> Choices { get; private set; } = Modes;

    readonly AppHost _host;
    bool _loading;

    IReadOnlyList<string>? _choiceSource;

    public FanRowViewModel(AppHost host, IFanChannel fan, FanSetting? setting, IReadOnlyList<FollowOption> follow)
    {
        _host = host;
        Id = fan.Id;
        Name = fan.Name;
        GuardKey = fan.GuardKey;
        Follow = follow;

        // Held until the end of the constructor so that setting Mode, FixedPercent, Points and
        // Sensor from the stored setting doesn't write it straight back.
        _loading = true;
        Mode = setting?.Mode switch
        {
            FanMode.Fixed  => FixedMode,
            FanMode.Curve  => CurveMode,
            _              => AutoMode,
        };
        FixedPercent = setting?.FixedPercent ?? 50;

        var points = setting?.Points;
        // A stored curve needs at least one point to be used (Full speed stores a single one); null
        // or empty lists fall back to the Balanced preset.
        Points = points is { Count: > 0 } ? points : FanCurve.Balanced.ToList();

        // Prefers the stored sensor, then the fan's own guard sensor, then the first option;
        // Sensor stays null only when follow is empty.
        Sensor = follow.FirstOrDefault(f => f.Key == (setting?.SensorKey ?? fan.GuardKey)) ?? follow.FirstOrDefault();
        _loading = false;
    }

    public string Id { get; }
    public string Name { get; }
    public string? GuardKey { get; }

    /// <summary>
    /// Makes the curves the user has saved appear in this row's drop-down, so
    /// the fan can be pointed at one.
    /// </summary>
    public void SyncChoices(IReadOnlyList<SavedCurve> saved)
    {
        if (saved.Count == 0)
        {
            // Nothing to do when the plain mode list is already showing, so no change notification
            // is raised.
            if (_choiceSource is null) return;
            _choiceSource = null;
            Choices = Modes;
            OnPropertyChanged(nameof(Choices));
            return;
        }

        var wanted = saved.Select(c => c.Name).ToList();
        // Skips the notification when the saved names are unchanged, ignoring case, so the
        // drop-down isn't rebuilt on every sync.
        if (_choiceSource is not null && wanted.SequenceEqual(_choiceSource, StringComparer.OrdinalIgnoreCase)) return;

        _choiceSource = wanted;
        Choices = Modes.Concat(wanted).ToList();
        OnPropertyChanged(nameof(Choices));
    }

    public IReadOnlyList<FollowOption> Follow { get; private set; }

    public bool IsFixed => Mode == FixedMode;
    public bool IsCurve => Mode == CurveMode;
    public bool IsAuto => Mode == AutoMode;

    public string ModeHint => Mode switch
    {
        FixedMode => "MyRGB holds this fan at one speed, all the time.",
        CurveMode => "MyRGB speeds it up as the temperature rises. Drag the points to shape it; double-click adds one, right-click removes one.",
        _         => "Runs on its hardware default until you give MyRGB a speed or a curve to hold.",
    };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFixed), nameof(IsCurve), nameof(IsAuto), nameof(ModeHint))]
    string _mode = AutoMode;

    [ObservableProperty] double _fixedPercent;
    [ObservableProperty] IReadOnlyList<CurvePoint> _points = Array.Empty<CurvePoint>();
    [ObservableProperty] FollowOption? _sensor;

    [ObservableProperty] string _speed = "–";
    [ObservableProperty] double? _currentTemp;
    [ObservableProperty] string _status = "";

    // ----- curve presets ------------------------------------------------

    [RelayCommand] void Silent()      => Points = new[] { new CurvePoint(25, 0), new CurvePoint(40, 15), new CurvePoint(55, 35), new CurvePoint(70, 65), new CurvePoint(78, 100) };
    [RelayCommand] void Quiet()       => Points = new[] { new CurvePoint(30, 30), new CurvePoint(55, 35), new CurvePoint(70, 55), new CurvePoint(78, 80), new CurvePoint(83, 100) };
    [RelayCommand] void Balanced()    => Points = FanCurve.Balanced.ToArray();
    [RelayCommand] void Performance() => Points = new[] { new CurvePoint(30, 45), new CurvePoint(45, 55), new CurvePoint(60, 75), new CurvePoint(70, 90), new CurvePoint(78, 100) };
    /// <summary>
    /// A single point, so the curve holds 100 % from 25 degrees.
    /// </summary>
    [RelayCommand] void FullSpeed()   => Points = new[] { new CurvePoint(25, 100) };

    [RelayCommand] void QuickCurve(string? preset)
    {
        switch (preset)
        {
            case "silent":      Silent(); break;
            case "quiet":       Quiet(); break;
            case "performance": Performance(); break;
            case "full":        FullSpeed(); break;
            default:            Balanced(); break;
        }
        // Set after the points so choosing a preset also switches a fixed or automatic fan over to
        // the curve.
        Mode = CurveMode;
    }

    void Save()
    {
        if (_loading) return;
        _host.SetFan(new FanSetting
        {
            FanId        = Id,
            Mode         = Mode switch { FixedMode => FanMode.Fixed, CurveMode => FanMode.Curve, _ => FanMode.Auto },
            FixedPercent = FixedPercent,
            SensorKey    = Sensor?.Key ?? SensorKeys.GpuTemp,
            Points       = Points.ToList(),
        });
    }

    /// <summary>
    /// Switches this fan to a custom curve taken from a saved profile, and
    /// applies it.
    /// </summary>
    public void ApplyCurve(FollowOption sensor, IReadOnlyList<CurvePoint> points)
    {
        _loading = true;

        // A profile may follow a sensor this row wasn't offered; adding it lets Sensor take an
        // instance that is in Follow.
        if (!Follow.Any(f => f.Key == sensor.Key))
        {
            Follow = Follow.Concat(new[] { sensor }).ToList();
            OnPropertyChanged(nameof(Follow));
        }

        Points = points;
        // Takes the entry from Follow rather than the argument, so an existing option with the
        // same key is reused.
        Sensor = Follow.First(f => f.Key == sensor.Key);
        Mode   = CurveMode;

        _loading = false;
        Save();
    }

    /// <summary>Updates the live-reading line without disturbing any setting.</summary>
    public void Refresh(IFanChannel fan, double? target)
    {
        // Readings below 1 RPM show as stopped; a fan without RPM falls back to its percent, then
        // to a dash.
        Speed = fan.Rpm is double rpm ? (rpm < 1 ? "Stopped" : $"{rpm:0} RPM")
              : fan.Percent is double pct ? $"{pct:0} %"
              : "–";

        CurrentTemp = Sensor is null ? null : _host.Sensors.Get(Sensor.Key);

        // A target from the host wins; otherwise a non-automatic fan is treated as having no
        // temperature yet.
        Status = target is { } t ? $"MyRGB is running it at {t:0} %"
               : Mode == AutoMode ? "On automatic"
               : "Waiting for a temperature reading";
    }

    partial void OnModeChanged(string value)
    {
        // Set while the constructor or ApplyCurve assigns several properties at once, so their
        // change handlers don't each save or re-enter this handler; ApplyCurve saves once at the
        // end.
        if (_loading) return;

        // A profile is added to the drop-down under its own name, and choosing
        // it is how the fan is pointed at that curve.
        var saved = _host.Settings.SavedCurves.FirstOrDefault(c => c.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
        // Mode itself is set to CurveMode below, so a saved profile named like the built-in mode
        // is skipped here, which keeps ApplyCurve from looping back in.
        if (saved is not null && !value.Equals(CurveMode, StringComparison.Ordinal))
        {
            // When the key is not among the followable sensors, the label falls back to the raw
            // key so the row still shows something.
            var name = SensorKeys.Followable.FirstOrDefault(f => f.Key == saved.SensorKey).Label ?? saved.SensorKey;
            ApplyCurve(new FollowOption(saved.SensorKey, name), saved.Points);
            return;
        }

        // A choice that no longer corresponds to anything (the profile was
        // deleted while it was being held) falls back to Automatic.
        if (saved is null
            && !value.Equals(AutoMode, StringComparison.Ordinal)
            && !value.Equals(FixedMode, StringComparison.Ordinal)
            && !value.Equals(CurveMode, StringComparison.Ordinal))
        {
            // The fallback is written with _loading set so this handler doesn't run again for it;
            // the single Save below then stores Automatic.
            _loading = true;
            Mode = AutoMode;
            _loading = false;
        }
        Save();
    }

    partial void OnFixedPercentChanged(double value) => Save();
    partial void OnPointsChanged(IReadOnlyList<CurvePoint> value) => Save();
    partial void OnSensorChanged(FollowOption? value) => Save();
}
