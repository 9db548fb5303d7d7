namespace MyRGB.Providers.OpenRgb;

public sealed class OpenRgbOptions
{
    public string Host { get; set; } = "127.0.0.1";
    /// <summary>
    /// The OpenRGB SDK server's usual port.
    /// </summary>
    public int Port { get; set; } = 6742;

    /// <summary>Launch OpenRGB on demand when it isn't running.</summary>
    public bool AutoStart { get; set; } = true;

    /// <summary>Scheduled task used to launch OpenRGB.</summary>
    public string LaunchTask { get; set; } = @"\MyRGB\OpenRGB";

    /// <summary>Path to OpenRGB.exe if it isn't in a standard location.</summary>
    public string? ExecutablePath { get; set; }
}
