/*
 * Renders effects from the shared EffectRegistry on synthetic LED layouts and checks the visible
 * result: a one-row strip, a grid, or a column. Render creates an effect from settings and steps
 * it at 30 fps, keeping only the last frame. Audio and sensor inputs come from the static
 * AudioFeed and SensorFeed. Tests set these feeds before rendering and put silence or null back
 * afterwards, which is why the class shares the "Audio feed" collection.
 */
using MyRGB.Core;
using MyRGB.Core.Audio;
using MyRGB.Core.Effects;
using MyRGB.Core.Presets;
using MyRGB.Core.Sensors;

namespace MyRGB.Tests;

[Collection("Audio feed")]
public class EffectTests
{
    /// <summary>
    /// One registry serves every test; Find returns null for an unknown effect id.
    /// </summary>
    static readonly EffectRegistry Registry = new();

    /// <summary>
    /// Spreads n LEDs evenly from x = 0 to 1 at mid-height; n must be at least 2, since n = 1
    /// divides 0 by 0.
    /// </summary>
    static LedPoint[] Strip(int n) => Enumerable.Range(0, n).Select(i => new LedPoint(i / (float)(n - 1), 0.5f) { LocalX = i / (float)(n - 1), LocalY = 0 }).ToArray();

    /// <summary>
    /// Row-major: for w = 6, index 7 is column 1 (x 0.2) on row 1.
    /// </summary>
    static LedPoint[] Grid(int w, int h) => Enumerable.Range(0, w * h)
        .Select(i => LedPoint.Whole(i % w / (float)(w - 1), i / w / (float)(h - 1))).ToArray();

    static Rgb[] Render(string effectId, IReadOnlyDictionary<string, string> settings, LedPoint[] leds, int frames = 30)
    {
        var effect = Registry.Find(effectId)!.Create(new EffectSettings(settings));
        var output = new Rgb[leds.Length];
        // The loop is inclusive, so frames + 1 frames are drawn at times f/30; frames = 0 draws
        // once at t = 0.
        for (var f = 0; f <= frames; f++) effect.Render(new FrameContext(f / 30.0, 1 / 30.0), leds, output);
        return output;
    }

    static bool Lit(IEnumerable<Rgb> colors) => colors.Any(c => c.R + c.G + c.B > 0);

    [Fact]
    public void Every_built_in_preset_finds_its_effect_and_renders_on_a_strip_and_a_grid()
    {
        // A loud frame with every band high, so audio-driven presets have something to show.
        AudioFeed.Publish(new AudioFrame(0.8f, Enumerable.Repeat(0.9f, 32).ToArray(), 3, new float[32]));
        // Every sensor reads 70 while the built-in presets render.
        SensorFeed.Use(_ => 70);
        foreach (var preset in BuiltInPresets.All)
        {
            Assert.NotNull(Registry.Find(preset.EffectId));
            foreach (var leds in new[] { Strip(12), Grid(6, 4) })
            {
                var frame = Render(preset.EffectId, preset.Settings, leds);
                // Only the lights-off preset must stay dark; every other preset must light
                // something on both layouts.
                Assert.True(preset.Id == "lights-off" ? !Lit(frame) : Lit(frame), $"{preset.Id} on {leds.Length} LEDs");
            }
            var swatch = PresetLibrary.Swatch(preset, Registry);
            Assert.Equal(preset.Id != "lights-off", Lit(swatch));
        }
        // The arctic-white preset paints #DDEEFF on every LED.
        Assert.All(Render("static", BuiltInPresets.All.Single(p => p.Id == "arctic-white").Settings, Grid(3, 3)),
            c => Assert.Equal(Rgb.Parse("#DDEEFF"), c));
        SensorFeed.Use(_ => null);
        AudioFeed.Publish(AudioFrame.Silent);
    }

    [Fact]
    public void The_four_original_effects_render_on_their_defaults()
    {
        var empty = new Dictionary<string, string>();
        Assert.True(Lit(Render("candle", empty, Strip(8))));
        Assert.True(Lit(Render("cylon", empty, Strip(8))));
        AudioFeed.Publish(AudioFrame.Silent);
        // With silence published, the visualizer stays dark over 3 frames.
        Assert.False(Lit(Render("visualizer", empty, Grid(8, 4), 2)));
    }

    [Fact]
    public void Visualizer_lights_both_rows_of_a_two_row_device_on_loud_music_and_darkens_them_in_silence()
    {
        var leds = Grid(8, 2);
        var effect = Registry.Find("visualizer")!.Create(EffectSettings.Empty);
        var output = new Rgb[leds.Length];
        var time = 0.0;
        // Time keeps advancing across calls, so the effect sees one continuous timeline.
        void Play(AudioFrame audio, int frames)
        {
            AudioFeed.Publish(audio);
            for (var f = 0; f < frames; f++) effect.Render(new FrameContext(time += 1 / 30.0, 1 / 30.0), leds, output);
        }
        Play(new AudioFrame(0.9f, Enumerable.Repeat(1f, 32).ToArray(), 1, new float[32]), 3);
        Assert.True(Lit(output[..8]) && Lit(output[8..]), "both rows on loud music");
        Play(AudioFrame.Silent, 30);
        // Thirty silent frames fade every LED to black.
        Assert.False(Lit(output));
    }

    [Fact]
    public void Direction_settings_move_gradient_and_wave_the_chosen_way()
    {
        // A vertical column: index 0 is at the top (y 0) and index 9 at the bottom (y 1).
        var column = Enumerable.Range(0, 10).Select(i => LedPoint.Whole(0.5f, i / 9f)).ToArray();
        var up = new Dictionary<string, string> { ["color"] = "#FFFFFF", ["background"] = "#000000", ["direction"] = "Up", ["width"] = "30", ["speed"] = "5" };
        var down = new Dictionary<string, string>(up) { ["direction"] = "Down" };
        // The head is the brightest LED; a wave going up has its head above (smaller Y) its tail.
        int Head(Rgb[] c) => Array.IndexOf(c, c.MaxBy(x => x.R));
        var upFrame = Render("color-wave", up, column, 10);
        var downFrame = Render("color-wave", down, column, 10);
        // Going up, the LED above the head is dark unless the head is at the top, while the one
        // below it is lit.
        Assert.True(upFrame[Math.Max(0, Head(upFrame) - 1)].R == 0 || Head(upFrame) == 0);
        Assert.True(upFrame[Math.Min(9, Head(upFrame) + 1)].R > 0);
        Assert.True(downFrame[Math.Min(9, Head(downFrame) + 1)].R == 0 || Head(downFrame) == 9);
        Assert.True(downFrame[Math.Max(0, Head(downFrame) - 1)].R > 0);

        var still = new Dictionary<string, string> { ["from"] = "#FF0000", ["to"] = "#0000FF", ["speed"] = "0", ["direction"] = "Left" };
        // Speed 0 with one frame at t = 0 gives a still gradient; Left puts the "from" red at the
        // right end.
        var left = Render("gradient", still, Strip(5), 0);
        Assert.Equal(new Rgb(255, 0, 0), left[4]);
        // Right reverses it, putting the "to" blue at x = 1.
        Assert.Equal(new Rgb(0, 0, 255), Render("gradient", new Dictionary<string, string>(still) { ["direction"] = "Right" }, Strip(5), 0)[4]);
    }

    [Fact]
    public void Plasma_palette_choice_changes_the_colours_and_an_unknown_one_falls_back()
    {
        var grid = Grid(6, 6);
        var ocean = Render("plasma", new Dictionary<string, string> { ["palette"] = "Ocean" }, grid);
        var neon = Render("plasma", new Dictionary<string, string> { ["palette"] = "Neon" }, grid);
        // The Ocean palette uses no red at all, while Neon does.
        Assert.All(ocean, c => Assert.Equal(0, c.R));
        Assert.Contains(neon, c => c.R > 0);
        // An unknown palette renders exactly like Ocean.
        Assert.Equal(ocean, Render("plasma", new Dictionary<string, string> { ["palette"] = "Nope" }, grid));
    }

    [Fact]
    public void Audio_pulse_follows_the_level_and_changes_hue_on_each_beat()
    {
        var leds = Strip(4);
        var effect = Registry.Find("audio-pulse")!.Create(EffectSettings.Empty);
        var output = new Rgb[4];
        AudioFeed.Publish(new AudioFrame(0f, new float[32], 5, new float[32]));
        effect.Render(new FrameContext(0, 0.03), leds, output);
        // Level 0 on the first frame leaves every LED black.
        Assert.All(output, c => Assert.Equal(Rgb.Black, c));

        AudioFeed.Publish(new AudioFrame(1f, new float[32], 5, new float[32]));
        effect.Render(new FrameContext(0.1, 0.03), leds, output);
        var loud = output[0];
        Assert.True(loud.R + loud.G + loud.B > 200);

        AudioFeed.Publish(new AudioFrame(1f, new float[32], 6, new float[32]));
        effect.Render(new FrameContext(0.2, 0.03), leds, output);
        // A change in the beat count from 5 to 6 shifts the hue at the same level.
        Assert.NotEqual(loud, output[0]);
        AudioFeed.Publish(new AudioFrame(0f, new float[32], 7, new float[32]));
        effect.Render(new FrameContext(0.3, 0.03), leds, output);
        // Another new beat lights the strip even at level 0.
        Assert.True(output[0].R + output[0].G + output[0].B > 0, "a beat kicks even in silence");
        AudioFeed.Publish(AudioFrame.Silent);
    }
}
