using System.Linq;

namespace MyRGB.Core.Sensors;

/// <summary>A temperature-to-speed curve with straight lines between points.
/// Below the first point the speed is flat at its value, above the last it holds
/// at its value, so there is always a defined fan speed.</summary>
public static class FanCurve
{
    public static IReadOnlyList<CurvePoint> Balanced { get; } =
    [
        new(30, 30), new(50, 40), new(65, 60), new(75, 80), new(80, 100),
    ];

    /// <summary>How the speed eases in along a generated curve.</summary>
    public enum CurveShape
    {
        /// <summary>Quiet until things get warm.</summary>
        Gentle,

        /// <summary>Equal steps.</summary>
        Linear,

        /// <summary>Reaches full speed early, for cards that must not run hot.</summary>
        Steep,
    }

    public static double Evaluate(IReadOnlyList<CurvePoint> points, double temp)
    {
        // With no points there is no curve to follow, so the fan runs at full speed rather than at
        // an undefined one.
        if (points.Count == 0)
        {
            return 100;
        }

        // The points are sorted on every call, so callers may pass them in any order. Points with
        // the same temperature keep their given order, because OrderBy is stable.
        var sorted = points.OrderBy(p => p.Temp).ToList();
        if (temp <= sorted[0].Temp)
        {
            return sorted[0].Percent;
        }

        for (var i = 1; i < sorted.Count; i++)
        {
            var (t0, p0) = sorted[i - 1];
            var (t1, p1) = sorted[i];
            if (temp > t1)
            {
                continue;
            }

            // Equal temperatures on neighbouring points would divide by zero, so the later point's
            // speed is used instead. For example, with (50,40) and (65,60), 57.5 °C gives 40 +
            // 20·7.5/15 = 50.
            return t1 == t0 ? p1 : p0 + ((p1 - p0) * (temp - t0) / (t1 - t0));
        }

        return sorted[^1].Percent;
    }

    /// <summary>A ramp: <paramref name="min"/> speed at
    /// <paramref name="start"/>, 100 at <paramref name="full"/>, five points with
    /// the speed rising between them.</summary>
    public static IReadOnlyList<CurvePoint> Generate(double start, double full, double min, CurveShape shape)
    {
        min = Math.Clamp(min, 0, 100);
        // When full is not above start, it is moved one degree higher. This keeps the ramp at
        // least one degree wide.
        if (full <= start)
        {
            full = start + 1;
        }

        static double Ease(double f, CurveShape shape) => shape switch
        {
            CurveShape.Gentle => f * f,
            CurveShape.Steep => Math.Sqrt(f),
            _ => f,
        };

        // The lowest point sits at the start temperature itself, so raising the
        // minimum raises the whole quiet part, not just where the ramp ends.
        var list = new List<CurvePoint>
        {
            new(Math.Round(start), Math.Round(min)),
        };
        for (var i = 1; i <= 3; i++)
        {
            var f = i / 4.0;
            // For example, with start 40, full 80, min 20 and Gentle: at f=0.5 the point is (60,
            // 20 + 80·0.25) = (60, 40). Steep gives (60, 77) instead.
            list.Add(new CurvePoint(Math.Round(start + ((full - start) * f)), Math.Round(min + ((100 - min) * Ease(f, shape)))));
        }

        list.Add(new CurvePoint(Math.Round(full), 100));
        return list;
    }
}
