namespace MyRGB.Core.Sensors;

/// <summary>One fan's saved behaviour. <see cref="Points"/> is its own copy of
/// the curve, so retuning a channel never changes another one.</summary>
public sealed record FanSetting
{
    /// <summary>The <c>&lt;device&gt;/fan/&lt;port&gt;</c> key.</summary>
    public required string FanId { get; init; }

    public FanMode Mode { get; init; } = FanMode.Auto;

    /// <summary>Speed asked for in <see cref="FanMode.Fixed"/> mode.</summary>
    public double FixedPercent { get; init; } = 50;

    /// <summary>The temperature this fan follows, and the one the whole-machine
    /// guard watches. Defaults to the graphics card: that is what people
    /// overclock and undervolt.</summary>
    public string SensorKey { get; init; } = SensorKeys.GpuTemp;

    /// <summary>The fan's own curve. Kept per fan so retuning one channel never
    /// changes another.</summary>
    public List<CurvePoint> Points { get; init; } = new(FanCurve.Balanced);
}
