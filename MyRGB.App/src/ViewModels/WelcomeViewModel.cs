/*
 * Runs the first-run welcome as a list of steps chosen by Index, and every property derived from
 * Index is re-announced whenever Index changes. While the check step is showing, the flash
 * callback paints devices with the selected swatch color; passing null to it restores the devices'
 * own colors. Each way out (Next on the last step, Skip, Go) goes through Finish, which clears the
 * flash before handing a page name, or null, to the finish callback. FlashSwatch sends each tap
 * back to Pick, which leaves only the tapped swatch selected.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyRGB.App.Controls;
using MyRGB.Core;

namespace MyRGB.App.ViewModels;

/// <summary>
/// The first-run welcome, stepping through what MyRGB does from the beginning. The method check
/// pulses an obvious color on every device, and the user answers whether all of their gear pulsed.
/// </summary>
public sealed partial class WelcomeViewModel : ObservableObject
{
    /// <summary>
    /// Receives the page to open after the welcome, or null to open none.
    /// </summary>
    private readonly Action<string?> _finish;
    private readonly Action<Rgb?> _flash;
    private readonly Func<int> _deviceCount;

    /// <summary>
    /// The flash and device-count callbacks are optional; the defaults do nothing and report zero,
    /// so the view model also works with no hardware behind it.
    /// </summary>
    public WelcomeViewModel(Action<string?> finish, Action<Rgb?>? flash = null, Func<int>? deviceCount = null)
    {
        _finish = finish;
        _flash = flash ?? (_ => { });
        _deviceCount = deviceCount ?? (() => 0);
        var swatches = new List<FlashSwatch>();
        swatches.AddRange(
            new[] { "#FF2020", "#FF8A00", "#FFE000", "#20FF40", "#00D8FF", "#2040FF", "#9A20FF", "#FF20D0" }
                .Select(hex => new FlashSwatch(Rgb.Parse(hex), Pick)));
        Swatches = swatches.AsReadOnly();
        // Preselecting the fourth swatch means OnIndexChanged always finds a selected swatch on
        // reaching the check step, even before the user taps one.
        Swatches[3].IsSelected = true;
    }

    /// <summary>
    /// Order matters: the check step sits at index 2, right after the step about finding devices,
    /// and OnIndexChanged starts and stops the flash by this position.
    /// </summary>
    public IReadOnlyList<WelcomeStep> Steps { get; } =
    [
        new("WELCOME", "One app for all your RGB",
            "MyRGB lights every device you own, from any brand, together. Your keyboard, mouse, headset, " +
            "RAM, fans and motherboard all follow the same look, so you don't need a different app for " +
            "each brand.",
            NavIcons.Home),
        new("STEP 1", "MyRGB finds your devices",
            "When it starts, MyRGB looks for everything it can light. Some devices it talks to directly; " +
            "the rest go through OpenRGB, which comes with MyRGB and runs out of sight. You'll see " +
            "everything on the Home page, with battery levels for wireless gear.",
            NavIcons.Devices, "See my devices", "devices"),
        new("CHECK", "Are all your devices pulsing?",
            "MyRGB is pulsing everything it found in the color below. Pick one that's easy to see, then " +
            "look around your desk and inside your PC.",
            NavIcons.Flash, IsCheck: true),
        new("STEP 2", "Effects paint one big canvas",
            "Think of your desk as one picture. On the Layout page, each device sits where it really " +
            "is. An effect like Rainbow Wave then sweeps across all of them in one motion, from the " +
            "keyboard to the mouse to the headset stand.",
            NavIcons.Layout, "Arrange my layout", "layout"),
        new("STEP 3", "Pick a preset, or make your own",
            "Presets are ready-made looks: click one to apply it. In the Studio you can change any " +
            "effect's colors and speed and watch it change on your devices live. You can even give one " +
            "device its own look, then save the result as your own preset.",
            NavIcons.Presets, "Browse presets", "presets"),
        new("STEP 4", "Retire the vendor apps",
            "iCUE, G HUB, Synapse and Armoury Crate all try to control lighting too, and they fight with " +
            "MyRGB and with each other. The Vendor apps page shows which ones are installed, whether " +
            "MyRGB has taken over their devices, and what else you'd lose by uninstalling them.",
            NavIcons.Vendors, "Review vendor apps", "vendors"),
        new("STEP 5", "Keep an eye on your PC",
            "Monitoring shows your CPU, graphics card, memory, drives and network live. Cooling lets you " +
            "give your fans a fixed speed or a curve that follows a temperature, with safety limits MyRGB " +
            "always keeps. The System Heat effect even turns your lights warmer as your PC works harder.",
            NavIcons.Monitoring, "Open Monitoring", "monitoring"),
        new("STEP 6", "Control it from anywhere",
            "Closing the window keeps MyRGB running in the system tray, so your lights stay on. Use the " +
            "player bar for presets, the top bar for power and brightness, the tray icon for quick " +
            "switches, or Stream Deck keys if you have one.",
            NavIcons.Settings),
    ];

    public IReadOnlyList<FlashSwatch> Swatches { get; }

    /// <summary>
    /// FoundText is in this list so the device count is read again on every step change rather than
    /// once.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Current), nameof(IsFirst), nameof(IsLast),
        nameof(NextLabel), nameof(Progress), nameof(FoundText))]
    private int _index;

    /// <summary>Null until the method check is answered; then whether every device pulsed.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnsweredYes), nameof(AnsweredNo))]
    private bool? _allLit;

    public bool AnsweredYes => AllLit == true;
    public bool AnsweredNo => AllLit == false;

    /// <summary>
    /// Index starts at 0, and Next and Back only move it within 0 to Steps.Count - 1, so this
    /// indexer stays in range.
    /// </summary>
    public WelcomeStep Current => Steps[Index];
    public bool IsFirst => Index == 0;
    public bool IsLast => Index == Steps.Count - 1;
    public string NextLabel => IsLast ? "Get started" : "Next";
    /// <summary>
    /// With eight steps, Index 2 gives "3 of 8".
    /// </summary>
    public string Progress => $"{Index + 1} of {Steps.Count}";

    public string FoundText
    {
        get
        {
            // The count is queried on every read, not cached; 1 gives "MyRGB found 1 device." and
            // 3 gives "MyRGB found 3 devices.".
            var found = _deviceCount();
            return found == 0
                ? "MyRGB hasn't found any devices yet. If it's still starting up, give it a few seconds."
                : $"MyRGB found {found} device{(found == 1 ? "" : "s")}.";
        }
    }

    private void Pick(FlashSwatch swatch)
    {
        // Reference comparison, so exactly the tapped swatch stays selected.
        foreach (var candidate in Swatches)
        {
            candidate.IsSelected = candidate == swatch;
        }

        // Off the check step the choice is only remembered, and it is painted when the user
        // reaches the check step.
        if (Current.IsCheck)
        {
            _flash(swatch.Color);
        }
    }

    /// <summary>
    /// The command parameter is compared with "yes"; any other string, including "no", records
    /// false.
    /// </summary>
    [RelayCommand]
    private void Answer(string yes) => AllLit = yes == "yes";

    [RelayCommand]
    private void Next()
    {
        if (IsLast)
        {
            // The last step's button is "Get started", so it finishes the welcome without naming a page.
            Finish(null);
            return;
        }

        Index++;
    }

    [RelayCommand]
    private void Back()
    {
        if (!IsFirst)
        {
            Index--;
        }
    }

    [RelayCommand]
    private void Skip() => Finish(null);

    /// <summary>
    /// An explicit page wins; otherwise the current step's ActionPage is used, which is null on
    /// steps without an action.
    /// </summary>
    [RelayCommand]
    private void Go(string? page) => Finish(page ?? Current.ActionPage);

    private void Finish(string? page)
    {
        // The flash is cleared before the callback, so devices are not left in the check color
        // after the welcome closes.
        _flash(null);
        _finish(page);
    }

    /// <summary>
    /// Runs after Index is stored, so Current already refers to the new step.
    /// </summary>
    partial void OnIndexChanged(int value)
    {
        if (Current.IsCheck)
        {
            _flash(Swatches.First(s => s.IsSelected).Color);
        }
        else
        {
            // Leaving the check for another step puts the device's own color back.
            _flash(null);
        }
    }
}

/// <summary>One tappable color on the method-check step; the parent paints every device this color.</summary>
public sealed partial class FlashSwatch : ObservableObject
{
    /// <summary>What tapping a swatch does.</summary>
    private readonly Action<FlashSwatch> _pick;

    private readonly Rgb _color;

    /// <summary>
    /// The brush is built once from the color's channels, because the color never changes.
    /// </summary>
    public FlashSwatch(Rgb color, Action<FlashSwatch> pick)
    {
        _color = color;
        _pick = pick;
        Brush = new SolidColorBrush(Avalonia.Media.Color.FromRgb(_color.R, _color.G, _color.B));
    }

    public Rgb Color => _color;
    public IBrush Brush { get; }

    [ObservableProperty]
    private bool _isSelected;

    [RelayCommand]
    private void Pick() => _pick(this);
}

public sealed record WelcomeStep(
    string Kicker,
    string Title,
    string Body,
    Geometry Icon,
    string? ActionLabel = null,
    string? ActionPage = null,
    bool IsCheck = false)
{
    /// <summary>
    /// Steps with an action give an ActionLabel and an ActionPage together, so Go on them has a
    /// page to open.
    /// </summary>
    public bool HasAction => ActionLabel is not null;
}
