using Avalonia.Media;

namespace MyRGB.App.Controls;

/// <summary>
/// Path geometry for the sidebar navigation and the rest of the chrome. All on a 24x24 viewbox so
/// none of them stand out from the others.
/// </summary>
public static class NavIcons
{
    /// <summary>Dashboard — a house.</summary>
    public static Geometry Home { get; } = StreamGeometry.Parse(
        "M12,3 L21,10.5 V21 H14.5 V15 H9.5 V21 H3 V10.5 Z");

    /// <summary>Library — squares, the universal "collection / grid" mark.</summary>
    public static Geometry Presets { get; } = StreamGeometry.Parse(
        "M3,3 H10 V10 H3 Z M14,3 H21 V10 H14 Z M3,14 H10 V21 H3 Z M14,14 H21 V21 H14 Z");

    /// <summary>Community — people.</summary>
    public static Geometry Community { get; } = StreamGeometry.Parse(
        "M9,4 A3.5,3.5 0 1 1 8.99,4 Z M3,19 C3,15.5 5.7,13 9,13 C12.3,13 15,15.5 15,19 V20 H3 Z M16.5,6 A3,3 0 1 1 16.49,6 Z M16,12.3 C19,12.3 21,14.5 21,17.5 V18.5 H16.6 C16.5,16.2 15.6,14.3 14.1,12.9 C14.7,12.5 15.3,12.3 16,12.3 Z");

    /// <summary>Studio — a four-pointed sparkle.</summary>
    public static Geometry Studio { get; } = StreamGeometry.Parse(
        "M12,2 L14.4,9.6 L22,12 L14.4,14.4 L12,22 L9.6,14.4 L2,12 L9.6,9.6 Z");

    /// <summary>Canvas — three-panel layout outline.</summary>
    public static Geometry Layout { get; } = StreamGeometry.Parse(
        "M3,3 H14 V11 H3 Z M16,3 H21 V11 H16 Z M3,13 H9 V21 H3 Z M11,13 H21 V21 H11 Z");

    /// <summary>Devices — a keyboard.</summary>
    public static Geometry Devices { get; } = StreamGeometry.Parse(
        "F0 M2,6 H22 V18 H2 Z M3.5,7.5 V16.5 H20.5 V7.5 Z M5,9 H7 V11 H5 Z M8.5,9 H10.5 V11 H8.5 Z M12,9 H14 V11 H12 Z M15.5,9 H17.5 V11 H15.5 Z M7,13 H17 V15 H7 Z");

    /// <summary>Monitoring — a heartbeat / activity line.</summary>
    public static Geometry Monitoring { get; } = StreamGeometry.Parse(
        "M1,11 L5.3,11 L9,2.6 L14,16.4 L16.3,11 L23,11 L23,13 L17.7,13 L14,21.4 L9,7.4 L6.7,13 L1,13 Z");

    /// <summary>Cooling — a fan blade (evenodd so the hub hole punches through the four spokes).</summary>
    public static Geometry Cooling { get; } = StreamGeometry.Parse(
        "F0 M12,2 A10,10 0 1 1 11.99,2 Z M12,4.2 A7.8,7.8 0 1 0 12.01,4.2 Z M12,10 A2,2 0 1 1 11.99,10 Z M11.2,5.5 C13.8,5.2 15,7.5 13.4,9.6 L12.6,10.1 C12.2,8.6 11.2,7.2 11.2,5.5 Z M18.5,11.2 C18.8,13.8 16.5,15 14.4,13.4 L13.9,12.6 C15.4,12.2 16.8,11.2 18.5,11.2 Z M12.8,18.5 C10.2,18.8 9,16.5 10.6,14.4 L11.4,13.9 C11.8,15.4 12.8,16.8 12.8,18.5 Z M5.5,12.8 C5.2,10.2 7.5,9 9.6,10.6 L10.1,11.4 C8.6,11.8 7.2,12.8 5.5,12.8 Z");

    /// <summary>Vendors — a supplier / receiving crate.</summary>
    public static Geometry Vendors { get; } = StreamGeometry.Parse(
        "F0 M4,7 H20 L19,21 H5 Z M6.2,9 L6.9,19 H17.1 L17.8,9 Z M9,3 H15 V5 H21 V7 H3 V5 H9 Z M9,11 H10.6 V17 H9 Z M13.4,11 H15 V17 H13.4 Z");

    /// <summary>Settings — sliders (mixing-console controls).</summary>
    public static Geometry Settings { get; } = StreamGeometry.Parse(
        "M3,5 H21 V7 H3 Z M3,11 H21 V13 H3 Z M3,17 H21 V19 H3 Z M7,3 H10 V9 H7 Z M14,9 H17 V15 H14 Z M5,15 H8 V21 H5 Z");

    /// <summary>Help — a filled circle with a "?" cut through it.</summary>
    public static Geometry Help { get; } = StreamGeometry.Parse(
        "F0 M12,2 A10,10 0 1 1 11.99,2 Z M12,4 A8,8 0 1 0 12.01,4 Z M11,16 H13 V18 H11 Z M12,6 C14.2,6 16,7.6 16,9.6 C16,11.3 14.9,12 13.9,12.6 C13.3,13 13,13.3 13,14 V14.5 H11 V13.8 C11,12.4 11.8,11.7 12.7,11.1 C13.5,10.6 14,10.3 14,9.6 C14,8.7 13.1,8 12,8 C10.9,8 10,8.7 10,9.7 H8 C8,7.6 9.8,6 12,6 Z");

    /// <summary>Warning — a triangle with an exclamation mark.</summary>
    public static Geometry Warning { get; } = StreamGeometry.Parse(
        "F0 M12,2 L23,21 H1 Z M12,6 L4.5,19 H19.5 Z M11,10 H13 V15 H11 Z M11,16.5 H13 V18.5 H11 Z");

    /// <summary>Info — a circle with the dot and stem of a lowercase "i" cut through it.</summary>
    public static Geometry Info { get; } = StreamGeometry.Parse(
        "F0 M12,2 A10,10 0 1 1 11.99,2 Z M12,4 A8,8 0 1 0 12.01,4 Z M11,10 H13 V17 H11 Z M11,6.5 H13 V8.5 H11 Z");

    /// <summary>Update — a downward arrow into a tray.</summary>
    public static Geometry Download { get; } = StreamGeometry.Parse(
        "M11,3 H13 V12 H17.5 L12,17.5 L6.5,12 H11 Z M4,20 H20 V21.5 H4 Z");

    /// <summary>Check — a tick.</summary>
    public static Geometry Check { get; } = StreamGeometry.Parse(
        "M9,16.2 L4.8,12 L3.4,13.4 L9,19 L21,7 L19.6,5.6 Z");

    /// <summary>Flash — a sun, for the hero button.</summary>
    public static Geometry Flash { get; } = StreamGeometry.Parse(
        "M12,8 A4,4 0 1 1 11.99,8 Z M11,1 H13 V5 H11 Z M11,19 H13 V23 H11 Z M1,11 H5 V13 H1 Z M19,11 H23 V13 H19 Z M4.9,3.5 L7.7,6.3 L6.3,7.7 L3.5,4.9 Z M16.3,6.3 L19.1,3.5 L20.5,4.9 L17.7,7.7 Z M3.5,19.1 L6.3,16.3 L7.7,17.7 L4.9,20.5 Z M16.3,17.7 L17.7,16.3 L20.5,19.1 L19.1,20.5 Z");

    /// <summary>Power glyph for the titlebar's shut-down button.</summary>
    public static Geometry Power { get; } = StreamGeometry.Parse(
        "M11,2 H13 V12 H11 Z M6.3,5.2 L7.7,6.6 C6.1,7.9 5,9.8 5,12 C5,15.9 8.1,19 12,19 C15.9,19 19,15.9 19,12 C19,9.8 17.9,7.9 16.3,6.6 L17.7,5.2 C19.7,6.8 21,9.3 21,12 C21,17 17,21 12,21 C7,21 3,17 3,12 C3,9.3 4.3,6.8 6.3,5.2 Z");

    // Media-transport glyphs for the now-playing card, on the same 24x24 viewbox as the rest of the
    // chrome.

    /// <summary>Play — a right-pointing triangle.</summary>
    public static Geometry Play { get; } = StreamGeometry.Parse("M7,4 L20,12 L7,20 Z");

    /// <summary>Pause — two vertical bars.</summary>
    public static Geometry Pause { get; } = StreamGeometry.Parse("M6,4 H10 V20 H6 Z M14,4 H18 V20 H14 Z");

    /// <summary>Previous track — a bar and a left-pointing triangle.</summary>
    public static Geometry Previous { get; } = StreamGeometry.Parse("M5,4 H7.5 V20 H5 Z M20,4 V20 L8.5,12 Z");

    /// <summary>Next track — a right-pointing triangle and a bar.</summary>
    public static Geometry Next { get; } = StreamGeometry.Parse("M16.5,4 H19 V20 H16.5 Z M4,4 L15.5,12 L4,20 Z");

    /// <summary>Shuffle — two opposing crossing arrows.</summary>
    public static Geometry Shuffle { get; } = StreamGeometry.Parse(
        "M3,6 H7.5 L16,17 H18 V14.5 L22,18 L18,21.5 V19 H15 L6.5,8 H3 Z M3,16 H6.5 L8.6,13.3 L9.9,15 L7.5,18 H3 Z M15,5 H18 V2.5 L22,6 L18,9.5 V7 H16 L13.9,9.7 L12.6,8 Z");
}
