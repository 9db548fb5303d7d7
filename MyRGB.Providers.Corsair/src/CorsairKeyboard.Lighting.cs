using MyRGB.Core;

namespace MyRGB.Providers.Corsair;

internal sealed partial class CorsairKeyboard
{
    /// <summary>
    /// Sends one frame of per-key colour. The 411 colour bytes are interleaved by slot: slot n's
    /// red, green and blue sit at n·3, n·3+1 and n·3+2.
    /// </summary>
    public async ValueTask ApplyAsync(ReadOnlyMemory<Rgb> colors, CancellationToken ct = default)
    {
        if (Faulted || !_lightingOpen) return;
        // The colours are copied before the first await, as the loaned buffer requires.
        var span = colors.Span;
        for (var i = 0; i < span.Length && i < _slots.Length; i++)
        {
            var at = _slots[i] * 3;
            _rgb[at] = span[i].R;
            _rgb[at + 1] = span[i].G;
            _rgb[at + 2] = span[i].B;
        }
        Bragi.WriteColors(_frame, _session, Bragi.LightingHandle, _rgb);
        await CommandAsync(_frame, _session, Bragi.Write, ct);
    }
}
