using System.Text.RegularExpressions;

namespace MyRGB.Core.Vendors;

/// <summary>A program as Windows lists it.</summary>
/// <param name="Name">Display name.</param>
/// <param name="Publisher">Publisher, if Windows recorded one.</param>
/// <param name="Version">Version, if recorded.</param>
/// <param name="UninstallCommand">The uninstall command Windows recorded for it.</param>
public sealed record InstalledProgram(string Name, string? Publisher, string? Version, string UninstallCommand);

/// <summary>
/// Where to look for a vendor app once it's installed: under which program names, and which
/// background processes mean it's running now. A vendor spreads one suite over several
/// listings — iCUE is a main app plus clients and drivers — so the app and its bundled
/// components are matched separately.
/// </summary>
public sealed record VendorApp(string Id, string Name, string? Vendor, Regex Main, Regex? Components,
    IReadOnlyList<string> Processes, IReadOnlyList<string> YouWouldLose, string? Tip = null);

/// <summary>What was actually found installed.</summary>
public sealed record DetectedVendorApp(VendorApp App, InstalledProgram Program,
    IReadOnlyList<InstalledProgram> Components, bool Running);

/// <summary>
/// Maps installed programs and running processes onto the known vendor apps, and builds the command
/// to remove one. The catalog is fixed at startup and read-only.
/// </summary>
public static class VendorAppCatalog
{
    /// <summary>
    /// Every catalog pattern matches names case-insensitively with invariant culture, so the result
    /// doesn't depend on the user's locale.
    /// </summary>
    private static Regex R(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The apps whose GUI can be uninstalled while MyRGB would keep doing their job. These hold
    /// lighting and fan settings in the software — removing the software hands that back to the
    /// hardware or to MyRGB.
    /// </summary>
    public static readonly IReadOnlyList<VendorApp> All =
    [
        new(
            Id: "icue",
            Name: "Corsair iCUE",
            Vendor: "Corsair",
            Main: R(@"^(Corsair )?iCUE\s*\d*( Software)?$"),
            // iCUE's drivers and service are listed as separate programs. Match them all.
            Components: R(@"^Corsair (Device Control Service|.*VHID Drivers|.*USBXp Drivers)"),
            Processes: ["iCUE"],
            YouWouldLose: ["Fan and pump speed curves for Corsair Commander and liquid coolers",
                "Key remapping and macros on Corsair keyboards",
                "Mouse DPI and button settings",
                "Firmware updates for Corsair devices"],
            Tip: "iCUE's drivers are listed separately (VHID, USBXp, Device Control Service). " +
                 "Remove iCUE first, then those. Keep the USBXp drivers if you use a Corsair " +
                 "wireless (Slipstream) receiver."),

        new(
            Id: "ghub",
            Name: "Logitech G HUB",
            Vendor: "Logitech",
            Main: R(@"^Logitech G HUB$"),
            Components: null,
            Processes: ["lghub", "lghub_agent"],
            YouWouldLose: ["Headset EQ, sidetone and Blue VO!CE microphone filters",
                "Mouse DPI and button mapping",
                "Firmware updates for Logitech devices"],
            Tip: "Settings saved to a device's onboard memory keep working after G HUB is gone. " +
                 "Check that the headset sounds right before you uninstall."),

        new(
            Id: "synapse",
            Name: "Razer Synapse",
            Vendor: "Razer",
            Main: R(@"^Razer (Synapse|Central|Chroma)"),
            Components: R(@"^Razer (Cortex|Chroma SDK)"),
            Processes: ["Razer Synapse", "Razer Synapse 3", "RazerAppEngine", "RzChromaSDKService"],
            YouWouldLose: ["Mouse DPI stages and button mapping (unless saved to onboard memory)",
                "Firmware updates for Razer devices"],
            Tip: "Save your DPI and button settings to the mouse's onboard memory first; they keep working without Synapse."),

        new(
            Id: "armoury",
            Name: "ASUS Armoury Crate",
            Vendor: "ASUS",
            Main: R(@"^(ARMOURY CRATE|Armoury Crate)( Service| Lite Service)?$"),
            Components: R(@"^(AURA|ASUS Aura|AURA lighting effect add-on|ROG Live Service)"),
            Processes: ["ArmouryCrate", "LightingService"],
            YouWouldLose: ["Motherboard fan profiles (set them in the BIOS instead)",
                "ASUS driver and BIOS update notifications"],
            Tip: "ASUS's own \"Armoury Crate Uninstall Tool\" removes it more completely than " +
                 "Windows' uninstaller, which leaves services behind."),

        new(
            Id: "msi",
            Name: "MSI Center / Mystic Light",
            Vendor: "MSI",
            Main: R(@"^(MSI Center|Mystic Light|MSI Dragon Center|Dragon Center)"),
            Components: null,
            Processes: ["MSI Center", "LEDKeeper2", "MysticLight"],
            YouWouldLose: ["Fan control and performance modes", "MSI driver and BIOS updates"]),

        new(
            Id: "gigabyte",
            Name: "GIGABYTE Control Center / RGB Fusion",
            Vendor: "Gigabyte",
            Main: R(@"^(GIGABYTE Control Center|RGB Fusion|APP Center)"),
            Components: null,
            Processes: ["GCC", "RGBFusion"],
            YouWouldLose: ["Smart Fan control from Windows (set fan curves in the BIOS instead)",
                "GIGABYTE driver and BIOS updates"]),

        new(
            Id: "nzxt",
            Name: "NZXT CAM",
            Vendor: "NZXT",
            Main: R(@"^NZXT CAM"),
            Components: null,
            Processes: ["NZXT CAM"],
            YouWouldLose: ["Fan and pump control for NZXT Kraken and controllers",
                "Temperature monitoring overlay"],
            Tip: "If an NZXT Kraken cools your CPU, keep CAM or set a pump curve another way first."),

        new(
            Id: "lianli",
            Name: "Lian Li L-Connect",
            Vendor: "Lian Li",
            Main: R(@"^L-Connect"),
            Components: null,
            Processes: ["L-Connect 3", "L-Connect"],
            YouWouldLose: ["Fan speed control for Lian Li UNI FAN hubs"]),

        new(
            Id: "steelseries",
            Name: "SteelSeries GG",
            Vendor: "SteelSeries",
            Main: R(@"^SteelSeries (GG|Engine)"),
            Components: null,
            Processes: ["SteelSeriesGG", "SteelSeriesEngine"],
            YouWouldLose: ["Headset Sonar EQ", "Mouse and keyboard settings"]),

        new(
            Id: "hyperx",
            Name: "HyperX NGENUITY",
            Vendor: "HyperX",
            Main: R(@"^(HyperX )?NGENUITY"),
            Components: null,
            Processes: ["NGENUITY"],
            YouWouldLose: ["Mouse and keyboard settings", "Firmware updates"]),

        new(
            Id: "coolermaster",
            Name: "Cooler Master MasterPlus",
            Vendor: "Cooler Master",
            Main: R(@"^(MasterPlus|Cooler Master MasterPlus|MasterCTRL)"),
            Components: null,
            Processes: ["MasterPlus"],
            YouWouldLose: ["Fan control for Cooler Master controllers"]),

        new(
            Id: "signalrgb",
            Name: "SignalRGB",
            Vendor: null,
            Main: R(@"^SignalRGB"),
            Components: null,
            Processes: ["SignalRgb", "SignalRgbLauncher"],
            YouWouldLose: [],
            Tip: "MyRGB does everything SignalRGB was doing for lighting. Running both makes them fight over every device."),
    ];

    /// <summary>
    /// What's installed that the catalog knows about, and whether each is running. Apps whose
    /// main program is gone are left out even if one of their components remains.
    /// </summary>
    public static IReadOnlyList<DetectedVendorApp> Detect(
        IEnumerable<InstalledProgram> installed, IEnumerable<string> runningProcesses)
    {
        // Programs with the same display name are collapsed so that each listing is considered
        // once. The first occurrence wins, so a later duplicate's uninstall command is never seen.
        var programs = installed.DistinctBy(p => p.Name).ToList();
        // Process names are compared case-insensitively, so "SignalRgb" in the catalog matches a
        // running "signalrgb".
        var running = runningProcesses.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var found = new List<DetectedVendorApp>();
        // Results follow catalog order, not the order of the installed list, and each app appears
        // at most once.
        foreach (var app in All)
        {
            // Only the first program whose name matches Main becomes the app's main program. Any
            // other match is neither the main program nor a component unless Components also
            // matches it.
            var main = programs.FirstOrDefault(p => app.Main.IsMatch(p.Name));
            // Components are only looked for once a main program is found, which is why leftover
            // drivers alone don't report an app.
            if (main is null) continue;

            // Apps without a component pattern always get an empty list, never null, so callers
            // can enumerate it directly.
            var components = app.Components is null
                ? []
                : programs.Where(p => p != main && app.Components.IsMatch(p.Name)).ToList();

            // The app counts as running if any one of its listed processes is running. Components
            // are not checked for running processes.
            var isRunning = app.Processes.Any(running.Contains);
            found.Add(new DetectedVendorApp(app, main, components, isRunning));
        }
        return found;
    }

    /// <summary>
    /// The command to run for an uninstall, or null when none is recorded. An msiexec /I of a
    /// product GUID is rewritten to /X so that it uninstalls instead of reinstalling.
    /// </summary>
    /// <remarks>
    /// Rewriting /I to /X is safe because the argument is always that product's own GUID: /I
    /// reinstalls, /X uninstalls, and if the product isn't there /X says so rather than removing
    /// something else.
    /// </remarks>
    public static string? UninstallCommand(InstalledProgram program)
    {
        // The recorded command is trimmed first, so an all-whitespace entry counts as empty and
        // yields null rather than a blank command.
        var command = program.UninstallCommand?.Trim();
        if (string.IsNullOrEmpty(command)) return null;

        // Only an msiexec /I followed by a braced GUID is rewritten, keeping the msiexec token and
        // its spacing. For example, "MsiExec.exe /I{AB12-CD34}" becomes "MsiExec.exe
        // /X{AB12-CD34}". Any other command, including one whose argument isn't a braced GUID, is
        // returned trimmed but otherwise unchanged.
        return Regex.Replace(command,
            @"(?i)(msiexec(\.exe)?\s+)/I\s*(\{[0-9A-F-]+\})", "$1/X$3");
    }
}
