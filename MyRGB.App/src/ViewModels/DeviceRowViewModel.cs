using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Controls;
using MyRGB.Core.Devices;

namespace MyRGB.App.ViewModels;

/// <summary>One device on Home and in Devices: whether MyRGB lights it, its zones, battery and a flash to find it.</summary>
public sealed partial class DeviceRowViewModel : ObservableObject
{
    private static readonly IBrush LitBrush = new SolidColorBrush(Color.FromRgb(91, 233, 208));
    private static readonly IBrush IdleBrush = new SolidColorBrush(Color.FromRgb(122, 122, 133));
    private static readonly IBrush SetupBrush = new SolidColorBrush(Color.FromRgb(252, 180, 66));

    private readonly IRgbDevice _device;
    private readonly Action<string, bool> _setIncluded;
    private readonly Action<string> _flash;

    public DeviceRowViewModel(IRgbDevice device, string name, bool included, Action<string, bool> setIncluded,
        Func<string, string, int, Task> resize, Action<string> flash)
    {
        _device = device;
        _setIncluded = setIncluded;
        _flash = flash;
        Name = name;
        // Sets the field, not the property, so building the row doesn't call setIncluded.
        _included = included;
        // Only resizable devices get zones; others get an empty list, so HasZones and NeedsSetup
        // are both false.
        Zones = (device as IResizableDevice)?.ResizableZones.Select(z => new ZoneSizeViewModel(device.Id, z, resize)).ToList() ?? [];
    }

    public string Id => _device.Id;
    public string Name { get; }
    public string? HardwareKey => _device.HardwareKey;
    /// <summary>
    /// Types without a specific group fall back to the Layout icon.
    /// </summary>
    public Geometry Icon => _device.Type switch
    {
        DeviceType.Keyboard or DeviceType.Keypad or DeviceType.Mouse or DeviceType.Mousemat or DeviceType.Gamepad => NavIcons.Devices,
        DeviceType.Cooler or DeviceType.Case => NavIcons.Cooling,
        DeviceType.Headset or DeviceType.HeadsetStand or DeviceType.Speaker or DeviceType.Microphone => NavIcons.Monitoring,
        _ => NavIcons.Layout,
    };
    /// <summary>
    /// One LED reads "1 LED"; any other count, zero included, reads "n LEDs".
    /// </summary>
    public string Subtitle => $"{_device.Vendor} · {(_device.Leds.Count == 1 ? "1 LED" : $"{_device.Leds.Count} LEDs")}";
    public string TypeText => _device.Type.ToString();
    public string ProviderText => "via " + _device.ProviderId;
    public string SetupHint => "Set how many LEDs are on each zone below, so MyRGB can light them.";
    public bool CanFlash => Included && _device.Leds.Count > 0;
    /// <summary>A resizable zone still at no LEDs has to be sized before the device lights.</summary>
    public bool NeedsSetup => Zones.Any(z => z.LedCount == 0);
    public IReadOnlyList<ZoneSizeViewModel> Zones { get; }
    public bool HasZones => Zones.Count > 0;

    /// <summary>
    /// The flash and status properties derive from Included, so they are refreshed with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanFlash), nameof(StatusBrush), nameof(StatusText))]
    private bool _included;

    /// <summary>
    /// Runs for every change of Included after construction, including toggles from the view.
    /// </summary>
    partial void OnIncludedChanged(bool value) => _setIncluded(Id, value);

    public IBrush StatusBrush => !Included ? IdleBrush : NeedsSetup ? SetupBrush : LitBrush;
    public string StatusText => !Included ? "Left alone" : NeedsSetup ? "Needs setup" : "Lit by MyRGB";

    [RelayCommand]
    private void Flash() => _flash(Id);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBattery), nameof(BatteryPercent), nameof(IsCharging), nameof(BatteryText), nameof(BatteryTooltip))]
    private BatteryStatus? _battery;

    public bool HasBattery => Battery is not null;
    public int BatteryPercent => Battery?.Percent ?? 0;
    public bool IsCharging => Battery?.Charging ?? false;
    /// <summary>
    /// "~" marks an estimated level, e.g. an estimated 40 shows "~40%".
    /// </summary>
    public string BatteryText => Battery is { } b ? $"{(b.Estimated ? "~" : "")}{b.Percent}%" : "";
    public string BatteryTooltip => Battery is { } b ? $"Battery {BatteryText}{(b.Charging ? ", charging" : "")}" : "";

    /// <summary>A reading without a status (the device stopped answering) clears the battery.</summary>
    public void ApplyBattery(BatteryReading? reading) => Battery = reading?.Status;
}

/// <summary>A zone whose LED count the user sets, for an addressable strip or fan header.</summary>
public sealed partial class ZoneSizeViewModel(string deviceId, ResizableZone zone, Func<string, string, int, Task> resize) : ObservableObject
{
    public string Name => zone.Name;
    public int Min => zone.Min;
    public int Max => zone.Max;

    [ObservableProperty]
    private int _ledCount = zone.LedCount;

    [ObservableProperty]
    private string? _status;

    [RelayCommand]
    private async Task Apply()
    {
        try
        {
            // The count sent is held to the zone's range: with Min 1 and Max 60, an entry of 100
            // resizes to 60.
            await resize(deviceId, zone.Name, Math.Clamp(LedCount, zone.Min, zone.Max));
            // Success clears the message of an earlier failed attempt.
            Status = null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // Other exception types are not caught here.
            Status = "Couldn't resize: " + ex.Message;
        }
    }
}

/// <summary>A battery with no device of its own in the list.</summary>
public sealed record BatteryOnlyViewModel(string Name, BatteryStatus Status)
{
    public string Text => $"{Status.Percent}%{(Status.Charging ? " (charging)" : "")}";
}
