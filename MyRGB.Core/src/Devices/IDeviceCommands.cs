using System;

namespace MyRGB.Core.Devices;

/// <summary>
/// A physical command, as decoded by whatever owns the device.
/// </summary>
public enum DeviceCommand
{
    /// <summary>
    /// Held-change commands, distinct from the single-step nudges below.
    /// </summary>
    BrightnessUp,
    BrightnessDown,
    /// <summary>One step up.</summary>
    BrightnessNudgeUp,
    /// <summary>One step down.</summary>
    BrightnessNudgeDown,
    /// <summary>Next preset.</summary>
    NextPreset,
    /// <summary>The dial controls the system volume.</summary>
    DialControlsVolume,
    /// <summary>The dial controls the lighting brightness.</summary>
    DialControlsBrightness,
}

/// <summary>
/// Events that originate on the device rather than from the host.
/// </summary>
public interface IDeviceCommands
{
    /// <summary>
    /// Raised by the device itself; the sender is passed so one handler can serve many devices.
    /// </summary>
    event Action<IRgbDevice, DeviceCommand>? Command;
}
