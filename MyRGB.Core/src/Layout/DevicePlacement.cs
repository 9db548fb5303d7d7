namespace MyRGB.Core.Layout;

/// <summary>
/// Where one device sits on the virtual canvas.
///
/// <see cref="X"/> and <see cref="Y"/> are the device's top-left corner, and <see cref="Width"/> and
/// <see cref="Height"/> the extent its own layout occupies.
/// </summary>
public sealed record DevicePlacement(string DeviceId, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Whether this device's own layout should be drawn turned: a row in a placement that is
    /// taller than 16:9 portrait, or a column in one that is not.
    /// </summary>
    public bool Turns(IReadOnlyList<Devices.LedInfo> leds)
    {
        var shape = LedShapes.Of(leds);
        // Taller than 16:9 portrait, e.g. width 90 and height 170: 170 / 1.78 is about 95.6, which
        // is above 90.
        var tall = Height / CanvasLayout.Aspect > Width;
        return shape switch
        {
            LedShape.Row => tall,
            LedShape.Column => !tall,
            _ => false,
        };
    }

    /// <summary>
    /// Where one of this device's own positions sits on the canvas. Identity when the layout is
    /// not turned, and a swap of the two axes when it is - see <see cref="Turns"/>.
    /// </summary>
    public (double X, double Y) Map(Devices.LedInfo led, bool turned) => turned
        ? (X + led.Y * Width, Y + led.X * Height)
        : (X + led.X * Width, Y + led.Y * Height);
}
