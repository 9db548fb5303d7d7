using CommunityToolkit.Mvvm.Input;
using MyRGB.Core.Vendors;

namespace MyRGB.App.ViewModels;

/// <summary>
/// One program that ships with a vendor app.
/// </summary>
public sealed partial class ComponentViewModel
{
    private readonly InstalledProgram _program;
    private readonly VendorAppViewModel _owner;

    public ComponentViewModel(InstalledProgram program, VendorAppViewModel owner)
    {
        _program = program;
        _owner = owner;
    }

    public string Name => _program.Name;

    /// <summary>Whether the program has its own uninstaller, and is removable on its own; most built-in components ride along with the app.</summary>
    public bool CanUninstall => VendorAppCatalog.UninstallCommand(_program) is not null;

    /// <summary>
    /// Launching goes through the owning vendor app, so the command does not check CanUninstall
    /// itself.
    /// </summary>
    [RelayCommand]
    private void Uninstall() => _owner.Launch(_program);
}
