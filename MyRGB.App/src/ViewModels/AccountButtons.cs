/*
 * Button models for account screens: a provider button with an async command, and a link button.
 */
using CommunityToolkit.Mvvm.Input;

namespace MyRGB.App.ViewModels;

public sealed record ProviderButton(string Name, IAsyncRelayCommand Command)
{
    /// <summary>
    /// Derived on each read, so "X" yields "Continue with X".
    /// </summary>
    public string Label => "Continue with " + Name;
}

public sealed record LinkButton(string Label, IRelayCommand Command);
