// Stand-in for LibreHardwareMonitor (not served by any registry here): only the members MyRGB's
// HardwareSensors calls. The CPU and memory are this machine's, read only from what /proc and /sys
// give: load and clocks from /proc, memory from /proc/meminfo, a CPU temperature from
// /sys/class/thermal only where there is one (no CPU power reading: none is read). The GPU and the
// motherboard's Super I/O chip with its one fan stand in for devices this machine lacks, with fixed
// values: GPU 45 °C, 3 % load, 1500 MHz, 18 W, 1024 of 8192 MB; board 32 °C; the fan runs at 40 %
// unless software sets its duty, at 300 + 15 × duty RPM.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Control, Power, Data, SmallData, Throughput }

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, SuperIO, EmbeddedController, Storage, Network }

/// <summary>
/// This Identifier keeps the default reference equality, so two identifiers with the same path are
/// not equal, whereas LibreHardwareMonitor's Identifier compares its path.
/// </summary>
public sealed class Identifier(string path)
{
    public override string ToString() => path;
}

public interface IControl
{
    void SetSoftware(float value);
    void SetDefault();
}

public interface ISensor
{
    SensorType SensorType { get; }
    float? Value { get; }
    Identifier Identifier { get; }
    string Name { get; }
    IControl? Control { get; }
    int Index { get; }
}

public interface IHardware
{
    void Update();
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
}

internal sealed class Sensor(string hardwarePath, SensorType type, string name, int index, Func<float?> read, IControl? control = null) : ISensor
{
    public SensorType SensorType => type;
    public float? Value { get; private set; }
    public Identifier Identifier { get; } = new($"{hardwarePath}/{type.ToString().ToLowerInvariant()}/{index}");
    public string Name => name;
    public IControl? Control => control;
    public int Index => index;
    public void Update() => Value = read();
}

internal sealed class Hardware(HardwareType type, string name, string path, Action? update = null) : IHardware
{
    public readonly List<Sensor> List = [];
    public HardwareType HardwareType => type;
    public string Name => name;
    public ISensor[] Sensors => [.. List];
    public IHardware[] SubHardware { get; set; } = [];

    public Hardware Add(SensorType sensorType, string sensorName, int index, Func<float?> read, IControl? control = null)
    {
        List.Add(new Sensor(path, sensorType, sensorName, index, read, control));
        return this;
    }

    public void Update()
    {
        update?.Invoke();
        foreach (var s in List) s.Update();
    }
}

/// <summary>A fan header: software control holds a duty; by default the board runs it at 40 %.</summary>
internal sealed class FanControl : IControl
{
    public float? Software { get; private set; }
    public float Duty => Software ?? 40;
    public void SetSoftware(float value) => Software = Math.Clamp(value, 0, 100);
    public void SetDefault() => Software = null;
}

public sealed class Computer
{
    private readonly List<IHardware> _hardware = [];
    private long[] _lastCpu = [];
    private float[] _load = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        _hardware.Clear();
        if (IsCpuEnabled)
        {
            var cores = Environment.ProcessorCount;
            // The CPU path here is /cpu/0, whereas LibreHardwareMonitor names it after the vendor,
            // such as /intelcpu/0, so the identifiers built from it differ from the library's.
            var cpu = new Hardware(HardwareType.Cpu, "Stand-in CPU", "/cpu/0", ReadCpu)
                .Add(SensorType.Load, "CPU Total", 0, () => _load.Length > 0 ? _load[0] : 0);
            if (Thermal() is not null) cpu.Add(SensorType.Temperature, "CPU Package", 0, Thermal);
            for (var c = 0; c < cores; c++)
            {
                var core = c;
                cpu.Add(SensorType.Load, $"CPU Core #{core + 1}", core + 1, () => _load.Length > core + 1 ? _load[core + 1] : 0);
                cpu.Add(SensorType.Clock, $"CPU Core #{core + 1}", core + 1, () => Mhz(core));
            }
            _hardware.Add(cpu);
        }
        if (IsGpuEnabled)
            _hardware.Add(new Hardware(HardwareType.GpuNvidia, "Stand-in GPU", "/gpu/0")
                .Add(SensorType.Temperature, "GPU Core", 0, () => 45)
                .Add(SensorType.Load, "GPU Core", 0, () => 3)
                .Add(SensorType.Clock, "GPU Core", 0, () => 1500)
                .Add(SensorType.Power, "GPU Package", 0, () => 18)
                .Add(SensorType.SmallData, "GPU Memory Used", 0, () => 1024)
                .Add(SensorType.SmallData, "GPU Memory Total", 1, () => 8192));
        if (IsMemoryEnabled)
            _hardware.Add(new Hardware(HardwareType.Memory, "Generic Memory", "/ram")
                .Add(SensorType.Load, "Memory", 0, () => MemTotal() is > 0 and var t ? 100 * (t - MemAvailable()) / t : null)
                .Add(SensorType.Data, "Memory Used", 0, () => (MemTotal() - MemAvailable()) / 1048576f)
                .Add(SensorType.Data, "Memory Available", 1, () => MemAvailable() / 1048576f));
        if (IsMotherboardEnabled)
        {
            var fan = new FanControl();
            var superIo = new Hardware(HardwareType.SuperIO, "Stand-in Super I/O", "/lpc/0")
                .Add(SensorType.Temperature, "System", 0, () => 32)
                .Add(SensorType.Control, "Fan #1", 0, () => fan.Duty, fan)
                .Add(SensorType.Fan, "Fan #1", 0, () => 300 + 15 * fan.Duty);
            _hardware.Add(new Hardware(HardwareType.Motherboard, "Stand-in Motherboard", "/mainboard") { SubHardware = [superIo] });
        }
    }

    public void Close() => _hardware.Clear();

    /// <summary>Load per line of /proc/stat ("cpu", "cpu0", …) since the previous update.</summary>
    private void ReadCpu()
    {
        var lines = ReadLines("/proc/stat").Where(l => l.StartsWith("cpu")).ToArray();
        var now = new long[lines.Length * 2];
        var load = new float[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            var f = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            now[2 * i] = f.Sum();
            now[2 * i + 1] = f[3] + (f.Length > 4 ? f[4] : 0); // idle + iowait
            if (_lastCpu.Length == now.Length && now[2 * i] > _lastCpu[2 * i])
                load[i] = 100f * (1 - (now[2 * i + 1] - _lastCpu[2 * i + 1]) / (float)(now[2 * i] - _lastCpu[2 * i]));
        }
        _lastCpu = now;
        _load = load;
    }

    private static float? Mhz(int core) => ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("cpu MHz"))
        .Select(l => float.Parse(l.Split(':')[1], CultureInfo.InvariantCulture)).ElementAtOrDefault(core) is > 0 and var mhz ? mhz : null;

    private static float? Thermal() =>
        float.TryParse(ReadLines("/sys/class/thermal/thermal_zone0/temp").FirstOrDefault(), out var milli) ? milli / 1000 : null;

    private static float MemTotal() => MemInfo("MemTotal:");
    private static float MemAvailable() => MemInfo("MemAvailable:");

    /// <summary>A /proc/meminfo field in kB.</summary>
    private static float MemInfo(string field) => ReadLines("/proc/meminfo").Where(l => l.StartsWith(field))
        .Select(l => float.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture)).FirstOrDefault();

    private static string[] ReadLines(string path)
    {
        try { return File.ReadAllLines(path); }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }
}
