using System.Runtime.CompilerServices;
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Core.Effects;
using MyRGB.Core.Engine;
using MyRGB.Core.Presets;

namespace MyRGB.App.Services;

/// <summary>
/// The lights as the window, the tray and the local API drive them: the engine plus the preset
/// library, with every change kept in the settings and announced through <see cref="StateChanged"/>.
/// </summary>
public sealed class LightingController(LightingEngine engine, PresetLibrary presets, EffectRegistry effects,
    DeviceManager devices, AppSettings settings, Action save) : ILightingController
{
    /// <summary>Swatches take 90 rendered frames each, so they are kept per preset instance.</summary>
    private readonly ConditionalWeakTable<Preset, string[]> _swatches = new();

    public event EventHandler? StateChanged;

    public LightingState State => new(engine.Enabled, engine.Brightness, engine.ActivePreset?.Id, engine.ActivePreset?.Name, engine.Paused);

    public IReadOnlyList<PresetSummary> GetPresets() => presets.All.Select(p => new PresetSummary(p.Id, p.Name, p.EffectId, p.BuiltIn,
        _swatches.GetValue(p, k => PresetLibrary.Swatch(k, effects).Select(c => c.ToHex()).ToArray()))).ToList();

    public IReadOnlyList<DeviceSummary> GetDevices() =>
        devices.Devices.Select(d => new DeviceSummary(d.Id, d.Name, d.Vendor, d.Type, d.Leds.Count)).ToList();

    public bool ActivatePreset(string id)
    {
        var preset = presets.Find(id);
        if (preset is null) return false;
        engine.Activate(preset);
        settings.ActivePresetId = preset.Id;
        Changed();
        return true;
    }

    /// <summary>Moves through the library's order, wrapping at either end.</summary>
    public void StepPreset(int delta)
    {
        var all = presets.All;
        if (all.Count == 0) return;
        var index = all.ToList().FindIndex(p => p.Id == engine.ActivePreset?.Id);
        var next = index < 0 ? (delta < 0 ? all.Count - 1 : 0) : ((index + delta) % all.Count + all.Count) % all.Count;
        ActivatePreset(all[next].Id);
    }

    public void Shuffle()
    {
        var others = presets.All.Where(p => p.Id != engine.ActivePreset?.Id).ToList();
        if (others.Count > 0) ActivatePreset(others[Random.Shared.Next(others.Count)].Id);
    }

    public void SetEnabled(bool enabled)
    {
        engine.Enabled = settings.Enabled = enabled;
        Changed();
    }

    public void SetBrightness(double brightness)
    {
        engine.Brightness = brightness;
        settings.Brightness = engine.Brightness;
        Changed();
    }

    public void SetPaused(bool paused)
    {
        engine.Paused = settings.Paused = paused;
        Changed();
    }

    /// <summary>Pulses one device for three seconds so the user can tell which it is.</summary>
    public bool Flash(string deviceId, Rgb? color = null)
    {
        if (!devices.Devices.Any(d => string.Equals(d.Id, deviceId, StringComparison.OrdinalIgnoreCase))) return false;
        engine.Flash([deviceId], color ?? new Rgb(255, 255, 255), TimeSpan.FromSeconds(3));
        return true;
    }

    /// <summary>Pulses one device, or every device when <paramref name="deviceId"/> is null.</summary>
    public void Flash(string? deviceId, Rgb color, TimeSpan duration) =>
        engine.Flash(deviceId is null ? null : [deviceId], color, duration);

    public void StopFlash() => engine.StopFlash();

    /// <summary>Plays a preset that isn't saved, such as the Studio's draft, without remembering it.</summary>
    public void Preview(Preset preset)
    {
        engine.Activate(preset);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Changed()
    {
        save();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
