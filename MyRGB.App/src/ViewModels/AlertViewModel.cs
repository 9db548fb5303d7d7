using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Controls;

namespace MyRGB.App.ViewModels;

/// <summary>A sidebar / dashboard alert. <paramref name="Warning"/> picks the warning vs. info
/// style; when <paramref name="ActionLabel"/> is set the alert shows a button that runs
/// <paramref name="Action"/>.</summary>
public sealed record AlertViewModel(
    bool Warning,
    string Text,
    string? ActionLabel = null,
    IRelayCommand? Action = null)
{
    public Geometry Icon => Warning ? NavIcons.Warning : NavIcons.Info;

    /// <summary>
    /// Builds a new brush on every read; computed properties stay out of record equality.
    /// </summary>
    public IBrush Accent => new SolidColorBrush(
        Warning ? Color.FromRgb(252, 180, 66) : Color.FromRgb(74, 186, 244));

    /// <summary>
    /// Visibility depends on ActionLabel alone, so the button can show even when Action is null.
    /// </summary>
    public bool HasAction => ActionLabel is not null;
}
