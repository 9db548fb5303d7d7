/*
 * Describes a supported device by its name and connection type.
 */
namespace MyRGB.App.ViewModels;

public sealed record SupportedDevice(string Name, string Connection);
