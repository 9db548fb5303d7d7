using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyRGB.Core.Devices;

/// <summary>
/// What a provider currently knows about its vendor&apos;s software.
/// </summary>
public enum ProviderStatus
{
    /// <summary>
    /// Stopped is the first member and so the default value of the enum.
    /// </summary>
    Stopped,
    Connecting,
    Connected,
    Error,
}
