namespace MyRGB.Core.Effects.BuiltIn;

/// <summary>Small helpers the built-in effects share.</summary>
internal static class EffectMath
{
    public static readonly string[] Directions = ["Right", "Left", "Up", "Down"];

    /// <summary>0..1 along the chosen direction of travel: "Up" is 0 at the bottom, "Down" 0 at the top.</summary>
    public static double Along(string direction, in LedPoint p) => direction switch
    {
        "Left" => 1 - p.X,
        "Up" => 1 - p.Y,
        "Down" => p.Y,
        _ => p.X,
    };

    /// <summary>A repeatable pseudo-random 0..1 for an integer seed.</summary>
    public static double Hash(int seed)
    {
        unchecked
        {
            var h = (uint)seed * 2654435761u;
            h ^= h >> 15; h *= 2246822519u; h ^= h >> 13;
            return (h & 0xFFFFFF) / (double)0x1000000;
        }
    }

    public static double Frac(double v) => v - Math.Floor(v);
}
