using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.Sensors;

namespace MyRGB.App.ViewModels;

/// <summary>One drive's row: its name, a percentage and a line of detail.</summary>
public sealed partial class DriveViewModel : ObservableObject
{
    /// <summary>
    /// Set once at creation; init blocks later changes, so a different drive needs a new row.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// A percentage, as the summary says; nothing here limits it to 0 to 100.
    /// </summary>
    [ObservableProperty] double _percent;

    [ObservableProperty] string _detail = "";
}

/// <summary>One thread's load, as a percentage.</summary>
public sealed partial class ThreadLoad : ObservableObject
{
    [ObservableProperty] double _percent;
}

/// <summary>One sensor reading as a row: the hardware it belongs to, its name and its value.</summary>
public sealed record SensorRow(string Hardware, string Name, string Value);
