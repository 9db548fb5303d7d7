/*
 * Gives every LED of an OpenRGB controller a normalized x and y position and groups LED indices
 * into zones. Zones are walked in order, and each takes the next run of LED indices and the next
 * band of the vertical range. Matrix zones place their LEDs on a grid inside their band; other
 * zones spread theirs in a row across the band's middle.
 */
using MyRGB.Core.Devices;

namespace MyRGB.Providers.OpenRgb;

/// <summary>
/// Lays out one strip per zone along the x axis, stacked vertically.
/// Per LED coordinates come from zone matrices where present.
/// </summary>
internal static class LedLayout
{
    public static (IReadOnlyList<LedInfo> Leds, IReadOnlyList<ZoneInfo> Zones) Build(ControllerData data)
    {
        var total = data.LedNames.Count;
        var xs = new float[total];
        var ys = new float[total];
        // Any LED that no zone places keeps the centre point 0.5, 0.5, for example names past the
        // zones' combined count or indices absent from a matrix.
        Array.Fill(xs, 0.5f);
        Array.Fill(ys, 0.5f);

        // Each zone gets vertical room proportional to its matrix height.
        var widths = data.Zones.Select(z => z.Matrix is null ? 1f : Math.Max(1f, (float)z.MatrixHeight)).ToArray();
        var totalWidth = Math.Max(1f, widths.Sum());

        var zones = new List<ZoneInfo>();
        var index = 0;
        var top = 0f;

        for (var z = 0; z < data.Zones.Count; z++)
        {
            var zone = data.Zones[z];
            // Clamps the zone to the LEDs still unassigned. With 10 names, index 8 and a zone
            // claiming 5, count is 2; once index reaches total, count is 0.
            var count = (int)Math.Min(zone.LedCount, (uint)Math.Max(0, total - index));
            // With one plain zone (weight 1) and a matrix three rows high (weight 3), totalWidth
            // is 4 and the bands are 0.25 and 0.75 tall. A zone whose count is 0 is left out of
            // the zone list but still takes its band.
            var height = widths[z] / totalWidth;

            if (count > 0)
                zones.Add(new ZoneInfo(zone.Name, index, count));

            if (zone.Matrix is { } m && zone.MatrixWidth > 0)
            {
                for (var row = 0u; row < zone.MatrixHeight; row++)
                {
                    for (var col = 0u; col < zone.MatrixWidth; col++)
                    {
                        var value = m[row * zone.MatrixWidth + col];
                        // Cells whose index falls outside this zone's clamped count are skipped.
                        if (value >= count)
                            continue;
                        xs[index + value] = zone.MatrixWidth == 1 ? 0.5f : col / (float)(zone.MatrixWidth - 1);
                        ys[index + value] = top + height *
                            (zone.MatrixHeight == 1 ? 0.5f : row / (float)(zone.MatrixHeight - 1));
                    }
                }
            }
            else
            {
                for (var led = 0; led < count; led++)
                {
                    xs[index + led] = count == 1 ? 0.5f : led / (float)(count - 1);
                    ys[index + led] = top + height / 2;
                }
            }

            index += count;
            top += height;
        }

        var leds = Enumerable.Range(0, total)
            .Select(i => new LedInfo(data.LedNames[i], xs[i], ys[i]))
            .ToArray();
        return (leds, zones);
    }
}
