/*
 * Declares what the user interface uses to read lighting state, presets and devices and to change
 * them, with StateChanged signalling that something changed.
 */
using System;
using System.Collections.Generic;

namespace MyRGB.Core;

/// <summary>
/// What the user interface drives the lighting through.
/// </summary>
public interface ILightingController
{
    LightingState State { get; }
    IReadOnlyList<PresetSummary> GetPresets();
    IReadOnlyList<DeviceSummary> GetDevices();
    bool ActivatePreset(string id);
    void StepPreset(int delta);
    void SetEnabled(bool enabled);
    void SetBrightness(double brightness);
    void SetPaused(bool paused);
    void Shuffle();
    /// <summary>
    /// The color defaults to null, which leaves the flash color to the implementation.
    /// </summary>
    bool Flash(string deviceId, Rgb? color = null);
    event EventHandler? StateChanged;
}
