using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Audio module: audio-reactive lighting and FFT analysis.
/// </summary>
public sealed class AudioModule : INavigationService
{
    public PageId Page => PageId.Audio;
    public string DisplayName => "Audio";
    public IconKey Icon => IconKey.Audio;
    public bool IsVisible => true;

    /// <summary>
    /// Created once per module. Each CreateView call yields a new AudioView.
    /// </summary>
    public IViewModel ViewModel { get; } = new AudioViewModel();
    public Control CreateView() => new Pages.AudioView();
}
