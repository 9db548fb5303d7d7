namespace MyRGB.Core.Sensors;

/// <summary>A fan that can be read and set.</summary>
public interface IFanChannel
{
    string Id { get; }
    string Name { get; }
    string GuardKey { get; }
    double? Rpm { get; }
    double? Percent { get; }
    /// <summary>
    /// Percent is a fan duty value; Reset returns the fan to its own control.
    /// </summary>
    void Set(double percent);
    void Reset();
}
