using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Diagnostics module: log viewer, telemetry snapshot, and cloud contract status.
/// </summary>
public sealed class DiagnosticsModule : INavigationService
{
    public PageId Page => PageId.Diagnostics;
    public string DisplayName => "Diagnostics";
    public IconKey Icon => IconKey.Diagnostics;
    public bool IsVisible => true;

    /// <summary>
    /// This view model lives as long as the module. CreateView returns a fresh view per call.
    /// </summary>
    public IViewModel ViewModel { get; } = new DiagnosticsViewModel();
    public Control CreateView() => new Pages.DiagnosticsView();
}
