using System.Globalization;

namespace MyRGB.Core;

/// <summary>One 8-bit colour. The default value is black.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    public static Rgb Black => default;

    /// <summary>Hue in degrees wraps, so -30 and 690 are both 330; saturation and value run 0..1.</summary>
    public static Rgb FromHsv(double hue, double s, double v)
    {
        hue = ((hue % 360) + 360) % 360 / 60;
        s = Math.Clamp(s, 0, 1);
        v = Math.Clamp(v, 0, 1);
        var f = hue - Math.Floor(hue);
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        var (r, g, b) = ((int)hue % 6) switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q),
        };
        return new Rgb(ToByte(r * 255), ToByte(g * 255), ToByte(b * 255));
    }

    /// <summary>Blends from <paramref name="a"/> (0) to <paramref name="b"/> (1); the amount is clamped.</summary>
    public static Rgb Lerp(Rgb a, Rgb b, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        return new Rgb(ToByte(a.R + (b.R - a.R) * amount), ToByte(a.G + (b.G - a.G) * amount), ToByte(a.B + (b.B - a.B) * amount));
    }

    /// <summary>Dims by a factor 0..1.</summary>
    public Rgb Scale(double factor)
    {
        factor = Math.Clamp(factor, 0, 1);
        return new Rgb(ToByte(R * factor), ToByte(G * factor), ToByte(B * factor));
    }

    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";

    public static Rgb Parse(string text) =>
        TryParse(text, out var rgb) ? rgb : throw new FormatException($"'{text}' is not a #RRGGBB colour.");

    /// <summary>Reads "#RRGGBB" or "RRGGBB".</summary>
    public static bool TryParse(string? text, out Rgb rgb)
    {
        rgb = default;
        var hex = text?.Trim().TrimStart('#');
        if (hex is not { Length: 6 } || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        rgb = new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    private static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
