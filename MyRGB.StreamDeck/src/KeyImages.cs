/*
 * Preset and Brightness build SVG markup for a 144×144 key, and Svg wraps it in the root element
 * and returns it as a data URI. A preset key is a diagonal gradient of the swatch colors under a
 * bottom shade, with a white ring when active and a dark veil when the lights are off. The
 * brightness key is a sun with a level bar, yellow when the lights are on and grey when they are
 * off.
 */
using System.Net;
using System.Text;

namespace MyRGB.StreamDeck;

// Tiny SVG tiles for the two styled keys, delivered as data:image/svg+xml URIs.
static class KeyImages
{
    public static string Preset(IReadOnlyList<string> swatch, bool active, bool lightsOn)
    {
        var stops = new StringBuilder();
        // The colors are spread evenly with integer division, so three colors sit at 0%, 50% and
        // 100%. A single color sits at 0% so the divisor is never zero, and an empty swatch gives
        // no stops.
        for (var i = 0; i < swatch.Count; i++)
            stops.Append($"<stop offset=\"{(swatch.Count == 1 ? 0 : i * 100 / (swatch.Count - 1))}%\" stop-color=\"{WebUtility.HtmlEncode(swatch[i])}\"/>");
        var ring = active ? "<rect x=\"6\" y=\"6\" width=\"132\" height=\"132\" rx=\"22\" fill=\"none\" stroke=\"#FFFFFF\" stroke-width=\"6\"/>" : "";
        var dim = lightsOn ? "" : "<rect width=\"144\" height=\"144\" fill=\"#000\" opacity=\"0.6\"/>";
        return Svg(
            $"<defs><linearGradient id=\"g\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"1\">{stops}</linearGradient>" +
            "<linearGradient id=\"shade\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\"><stop offset=\"45%\" stop-color=\"#000\" stop-opacity=\"0\"/><stop offset=\"100%\" stop-color=\"#000\" stop-opacity=\"0.75\"/></linearGradient></defs>" +
            $"<rect width=\"144\" height=\"144\" fill=\"#101018\"/><rect x=\"12\" y=\"12\" width=\"120\" height=\"120\" rx=\"18\" fill=\"url(#g)\"/>" +
            $"<rect x=\"12\" y=\"12\" width=\"120\" height=\"120\" rx=\"18\" fill=\"url(#shade)\"/>{ring}{dim}");
    }

    public static string Brightness(double level, bool lightsOn)
    {
        // The bar track is 104 units wide, so a level of 0.5 fills 52; values outside 0..1 are
        // clamped first.
        var fill = (int)Math.Round(Math.Clamp(level, 0, 1) * (120 - 16));
        var color = lightsOn ? "#FFD250" : "#6E6E78";
        var rays = string.Concat(Enumerable.Range(0, 8).Select(i =>
        {
            // The 8 rays are 45° apart and run from radius 24 to 32 around the sun's centre,
            // rounded to whole units.
            var a = i * Math.PI / 4;
            return $"<line x1=\"{72 + Math.Cos(a) * 24:0}\" y1=\"{54 + Math.Sin(a) * 24:0}\" x2=\"{72 + Math.Cos(a) * 32:0}\" y2=\"{54 + Math.Sin(a) * 32:0}\"/>";
        }));
        return Svg(
            $"<rect width=\"144\" height=\"144\" fill=\"#101018\"/>" +
            $"<circle cx=\"72\" cy=\"54\" r=\"14\" fill=\"{color}\"/>" +
            $"<g stroke=\"{color}\" stroke-width=\"6\" stroke-linecap=\"round\">{rays}</g>" +
            $"<rect x=\"20\" y=\"98\" width=\"104\" height=\"12\" rx=\"6\" fill=\"#2A2A38\"/>" +
            $"<rect x=\"20\" y=\"98\" width=\"{fill}\" height=\"12\" rx=\"6\" fill=\"{color}\"/>");
    }

    /// <summary>
    /// EscapeDataString percent-encodes the whole markup, so characters such as # and &lt; cannot
    /// break the URI.
    /// </summary>
    private static string Svg(string body) =>
        "data:image/svg+xml;charset=utf8," + Uri.EscapeDataString(
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"144\" height=\"144\" viewBox=\"0 0 144 144\">" + body + "</svg>");
}
