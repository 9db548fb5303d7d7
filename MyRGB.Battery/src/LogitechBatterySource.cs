using System.Buffers.Binary;
using MyRGB.Core.Devices;
using MyRGB.Hid;

namespace MyRGB.Battery;

/// <summary>
/// Reads battery over HID++ 2.0, opening the device path for each read and
/// remembering which battery feature the device supports.
/// </summary>
internal sealed class LogitechBatterySource(string path, string name, string hardwareKey) : IBatterySource
{
    public string HardwareKey => hardwareKey;
    public string Name => name;

    // UNIFIED_BATTERY, BATTERY_STATUS, then ADC_MEASUREMENT (voltage-capable
    // peripherals), probed in that order.
    private const ushort UnifiedBatteryFeature = 0x1004;
    private const ushort BatteryStatusFeature = 0x1000;
    private const ushort AdcMeasurementFeature = 0x1F20;

    /// <summary>
    /// Cached after the first successful probe, so later reads skip feature discovery; a failed
    /// probe stays null and is retried on the next read.
    /// </summary>
    private (ushort Feature, byte Index)? _feature;

    public async Task<BatteryStatus?> ReadAsync(CancellationToken ct)
    {
        await using var stream = HidDevices.Open(path);
        var hidpp = new HidPP(stream);
        _feature ??= await FindBatteryFeature(hidpp, ct);
        // No battery feature found, or the probe timed out or got an error reply: report nothing
        // rather than a guess.
        if (_feature is not var (feature, index)) return null;
        switch (feature)
        {
            case BatteryStatusFeature: // BATTERY_STATUS: {level, next reported, status}
            {
                var r = await hidpp.Call(index, 0, [], ct);
                if (r is null) return null;
                var level = Math.Clamp((int)r[0], 0, 100);
                var status = r[2]; // 1 and 2: charging
                return new BatteryStatus(level, status is 1 or 2, false);
            }
            case UnifiedBatteryFeature: // UNIFIED_BATTERY: {level, charging, external power, status}
            {
                var r = await hidpp.Call(index, 1, [], ct);
                if (r is null) return null;
                var level = Math.Clamp((int)r[0], 0, 100);
                var status = r[2]; // 1 and 2: charging
                return new BatteryStatus(level, status is 1 or 2, false);
            }
            default: // ADC_MEASUREMENT: {voltage mV hi, lo, flags}
            {
                var r = await hidpp.Call(index, 0, [], ct);
                if (r is null) return null;
                // Reads the first two reply bytes as big-endian millivolts, so 0x0F 0xA0 gives
                // 4000 mV.
                int mv = BinaryPrimitives.ReadUInt16BigEndian(r);
                // A zero reading is treated as no measurement, not as an empty battery.
                if (mv == 0) return null;
                // The third argument marks this reading as derived from voltage rather than
                // reported as a percentage.
                return new BatteryStatus(VoltageToPercent(mv), r[2] == 3, true);
            }
        }
    }

    private static async Task<(ushort Feature, byte Index)?> FindBatteryFeature(
        HidPP hidpp, CancellationToken ct)
    {
        // A zero index means the feature is absent, so the next one is tried.
        foreach (var feature in new[] { UnifiedBatteryFeature, BatteryStatusFeature, AdcMeasurementFeature })
        {
            // Feature index 0 is the root feature; function 0 looks up a feature id and answers
            // with its index.
            var r = await hidpp.Call(0, 0,
                [(byte)(feature >> 8), (byte)feature], ct);
            if (r is { Length: > 0 } && r[0] != 0) return (feature, r[0]);
            // A null reply stops the whole probe, so a device that times out on the first feature
            // is never asked about the later ones.
            if (r is null) return null; // no answer or an error reply
        }
        return null;
    }

    /// <summary>
    /// Millivolts to a percentage, piecewise-linear over a lithium discharge
    /// curve.
    /// </summary>
    internal static int VoltageToPercent(int mv)
    {
        ReadOnlySpan<(int Mv, int Percent)> curve =
        [
            (4150, 100), (4050, 90), (3970, 80), (3900, 70), (3840, 60), (3790, 50),
            (3750, 40), (3710, 30), (3670, 20), (3620, 10), (3500, 3), (3400, 0),
        ];
        // Table runs from high to low voltage; anything at or above the top point is full.
        if (mv >= curve[0].Mv) return 100;
        for (int i = 1; i < curve.Length; i++)
        {
            if (mv >= curve[i].Mv)
            {
                var (hiMv, hiPct) = curve[i - 1];
                var (loMv, loPct) = curve[i];
                // Linear between neighbouring points: 3995 mV lies between (3970, 80) and (4050,
                // 90), giving 80 + round(25/80 * 10) = 83.
                return loPct + (int)Math.Round(
                    (mv - loMv) / (double)(hiMv - loMv) * (hiPct - loPct));
            }
        }
        // Below the lowest point, 3400 mV, the battery is reported empty.
        return 0;
    }
}
