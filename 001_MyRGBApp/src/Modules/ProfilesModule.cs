using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using MyRGB.Core;

namespace MyRGB.App.Modules;

/// <summary>
/// Profiles module: profile management and configuration editor.
/// </summary>
public sealed class ProfilesModule : INavigationService
{
    public PageId Page => PageId.Profiles;
    public string DisplayName => "Profiles";
    public IconKey Icon => IconKey.Profiles;
    public bool IsVisible => true;
    public bool IsPinned => true;

    /// <summary>
    /// Made once with the module. Views from CreateView are new each time, so state belongs here.
    /// </summary>
    public IViewModel ViewModel { get; } = new ProfilesViewModel();
    public Control CreateView() => new Pages.ProfilesView();
}
