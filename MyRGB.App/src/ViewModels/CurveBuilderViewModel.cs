using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Services;
using MyRGB.Core.Sensors;

using static MyRGB.Core.Sensors.FanCurve;

namespace MyRGB.App.ViewModels;

/// <summary>One row of the "what does the curve follow?" dropdown. The key is
/// what the rule persists; the label is what the user reads. The dropdown is
/// built from <see cref="SensorKeys.Followable"/>, so adding a sensor source
/// adds it here.</summary>
public sealed record FollowOption(string Key, string Label)
{
    public override string ToString() => Label;
}

public sealed partial class CurveBuilderViewModel : ObservableObject
{
    private readonly AppHost _host;

    public CurveBuilderViewModel(AppHost host)
    {
        _host = host;
        // The list is built once per builder, so Follows keeps the order of SensorKeys.Followable.
        var options = new System.Collections.Generic.List<FollowOption>();
        options.AddRange(SensorKeys.Followable.Select(f => new FollowOption(f.Key, f.Label)));
        Follows = options.AsReadOnly();
    }

    public System.Collections.Generic.IReadOnlyList<FollowOption> Follows { get; }

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private FollowOption _follow;
    [ObservableProperty] private double _start = 40;
    [ObservableProperty] private double _full = 75;
    [ObservableProperty] private double _min;
    [ObservableProperty] private CurveShape _shape = CurveShape.Gentle;
    [ObservableProperty] private double _currentTemp;
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<CurvePoint> _preview = Balanced;

    [ObservableProperty] private string _shapeName = "";

    public static System.Collections.Generic.IReadOnlyList<CurveShape> Shapes { get; } = [CurveShape.Linear, CurveShape.Gentle, CurveShape.Steep];

    /// <summary>Shapes the user chose to remember, shared across every builder;
    /// surviving a restart is why they live in settings, not in the window.</summary>
    public System.Collections.Generic.IReadOnlyList<SavedCurve> Saved => _host.Settings.SavedCurves.ToList();

    /// <summary>Start/Full/Min/Shape all route into the same recompute — the dialog
    /// has no "preview" button because there's nothing between looking at it and
    /// using it, and a stale preview would be the one thing nobody notices.</summary>
    partial void OnStartChanged(double value) => Rebuild();
    partial void OnFullChanged(double value) => Rebuild();
    partial void OnMinChanged(double value) => Rebuild();
    partial void OnShapeChanged(CurveShape value) => Rebuild();

    /// <summary>
    /// Generate receives the user's values as they are, so any check on Start being below Full is
    /// left to it.
    /// </summary>
    private void Rebuild() => Preview = Generate(Start, Full, Min, Shape);

    [RelayCommand]
    public void Open()
    {
        // Reopening lands on the average temperature rather than whatever was
        // last followed.
        Follow = Follows.First(f => f.Key == "avg.temp");

        // A missing reading shows as 0 rather than leaving the marker at a stale temperature.
        CurrentTemp = _host.Sensors.Get("avg.temp") ?? 0;
        // Rebuild runs here because the change handlers only fire when a value actually differs,
        // and reopening with the same inputs would otherwise skip it.
        Rebuild();
        ShapeName = "";
        IsOpen = true;
    }

    /// <summary>Keeps the "now at" marker live. Only while open — no point polling
    /// for a dialog nobody's looking at.</summary>
    public void Tick()
    {
        if (!IsOpen) return;
        // The marker always reads the average temperature, whatever Follow is set to.
        CurrentTemp = _host.Sensors.Get("avg.temp") ?? 0;
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    [RelayCommand]
    private void SaveShape()
    {
        var name = ShapeName.Trim();
        // A blank name falls back to one built from Start and Full rounded to whole degrees, e.g.
        // Start 40 and Full 75 give "Starts 40°, full 75°".
        if (name.Length == 0) name = $"Starts {Start:0}°, full {Full:0}°";

        // Replace rather than duplicate — saving a shape with a name already in
        // use is clearly "update it", not "I want two of them".
        _host.Settings.SavedCurves.RemoveAll(c => c.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
        // Follow can be null before the dialog is first opened, so the key falls back to the
        // average temperature. The rule stores the current Preview points rather than the inputs
        // that produced them.
        _host.Settings.SavedCurves.Add(new SavedCurve(name, Follow?.Key ?? "avg.temp", Preview));
        _host.ScheduleSave();
        // Saved hands out a fresh copy of the settings list, so raising its change gives the view a
        // new list to show.
        OnPropertyChanged(nameof(Saved));
        // A blank box can regenerate as a different default (Start/Full moved),
        // leaving a name in the box that no longer describes the curve.
        ShapeName = "";
    }

    [RelayCommand]
    private void DeleteSaved(SavedCurve curve)
    {
        _host.Settings.SavedCurves.Remove(curve);
        _host.ScheduleSave();
        OnPropertyChanged(nameof(Saved));
    }
}
