/*
 * Gathers a flat list of sensor readings on each Read call and exposes the controllable fans found
 * along the way. Read opens the LibreHardwareMonitor Computer on its first call, then walks every
 * hardware node and its sub-hardware recursively. It then appends derived readings: an averaged
 * CPU core clock, total memory, fixed-drive usage from DriveInfo, and network rates from interface
 * byte counters. Network rates depend on byte totals and a timestamp kept between calls, so the
 * first Read reports them as null. Dispose closes the Computer only if a Read has opened it.
 */
using System.Net.NetworkInformation;
using LibreHardwareMonitor.Hardware;
using MyRGB.Core.Sensors;

namespace MyRGB.Sensors;

// Windows sensor backend: LibreHardwareMonitorLib for CPU/GPU/fans +
// BCL for disk and network.
public sealed class HardwareSensors : ISensorSource, IDisposable
{
    /// <summary>
    /// Drive and network figures come from DriveInfo and NetworkInterface rather than from hardware
    /// enabled on this object.
    /// </summary>
    private readonly Computer _computer = new()
    {
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsMemoryEnabled = true,
        IsMotherboardEnabled = true,
        IsControllerEnabled = true,
    };
    /// <summary>
    /// Guards both the deferred Open in Read and the Close in Dispose.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Instances obtained from Fans keep receiving fresh values as long as the set of fan ids stays
    /// unchanged between reads.
    /// </summary>
    private List<LhmFan> _fans = new();
    public IReadOnlyList<IFanChannel> Fans => _fans;

    /// <summary>
    /// Interface byte totals from the previous AddNetwork call; together with _netAt they are the
    /// baseline for rates.
    /// </summary>
    private long _rx, _tx;
    /// <summary>
    /// Stays default until the first AddNetwork call, and that default means no baseline exists
    /// yet.
    /// </summary>
    private DateTime _netAt;

    public IReadOnlyList<SensorReading> Read()
    {
        // Opening is deferred to the first Read, so constructing this object does not touch the
        // hardware.
        if (!_opened)
        {
            _computer.Open();
            _opened = true;
        }

        var readings = new List<SensorReading>();
        var fans = new List<LhmFan>();
        foreach (var hw in _computer.Hardware)
            Visit(hw, readings, fans);

        // These run after the hardware walk because AddCpuClock searches the readings it produced,
        // such as per-core clocks and mem.used.
        AddCpuClock(readings);
        AddDrives(readings);
        AddNetwork(readings);

        // While the fan ids stay the same, the existing instances are
        // refreshed in place rather than replaced.
        if (fans.Count != _fans.Count ||
            fans.Where((f, i) => f.Id != _fans[i].Id).Any())
            _fans = fans;
        else
            for (var i = 0; i < fans.Count; i++)
                _fans[i].Refresh(fans[i]);

        return readings;
    }

    private static void Visit(IHardware hw, List<SensorReading> readings, List<LhmFan> fans)
    {
        // Update refreshes this node's sensor values before they are read; each sub-hardware node
        // is updated in its own recursive call.
        hw.Update();
        var category = Categorize(hw.HardwareType);
        foreach (var s in hw.Sensors)
        {
            var kind = Kind(s.SensorType);
            // A missing or NaN value becomes null, so the reading carries no number instead of
            // NaN.
            double? value = s.Value is { } v && !float.IsNaN(v) ? v : null;
            // LHM reports GPU memory size in MB; the contract is GB.
            if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.SmallData && value is {} b)
            {
                // Floating division on a double, e.g. 8192 MB becomes 8.0 GB.
                value = b / 1024;
                kind = SensorKind.Data;
            }
            readings.Add(new SensorReading(
                s.Identifier.ToString()!, category, hw.Name, s.Name, kind, value,
                KeyFor(hw, s, category)));

            // Each Control sensor with a control becomes a fan channel. Its RPM comes from the Fan
            // sensor on the same hardware with the same Index, or null if there is none. The GPU
            // category selects the guard key gpu.temp; any other category selects cpu.temp.
            if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Control && s.Control is { } ctl)
            {
                var fanSensor = hw.Sensors.FirstOrDefault(f =>
                    f.SensorType == LibreHardwareMonitor.Hardware.SensorType.Fan &&
                    f.Index == s.Index);
                fans.Add(new LhmFan(s.Identifier.ToString()!, FanName(hw, s),
                    category == SensorCategory.Gpu ? "gpu.temp" : "cpu.temp",
                    ctl, fanSensor?.Value, value));
            }
        }
        // Parent readings come before those of its sub-hardware.
        foreach (var sub in hw.SubHardware) Visit(sub, readings, fans);
    }

    private sealed class LhmFan(string id, string name, string guardKey,
        IControl control, float? rpm, double? percent) : IFanChannel
    {
        private IControl _control = control;
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string GuardKey { get; } = guardKey;
        public double? Rpm { get; private set; } = rpm;
        public double? Percent { get; private set; } = percent;

        /// <summary>
        /// Takes the control handle and current values from a newly built instance with the same
        /// id, keeping this instance's identity.
        /// </summary>
        public void Refresh(LhmFan fresh)
        {
            _control = fresh._control;
            Rpm = fresh.Rpm;
            Percent = fresh.Percent;
        }
        /// <summary>
        /// Clamped to 0..100 before narrowing to float, e.g. 120 sends 100 and -5 sends 0.
        /// </summary>
        public void Set(double value) => _control.SetSoftware((float)Math.Clamp(value, 0, 100));
        public void Reset() => _control.SetDefault();
    }

    // Fans outside the GPU are marked as motherboard channels;
    // GPU fan names get a lower-case "fan".
    private static string FanName(IHardware hw, ISensor s)
    {
        // Uses the same three GPU types as Categorize; every other hardware type gets the suffix.
        if (hw.HardwareType is not (HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel))
            return s.Name + " (motherboard)";
        return s.Name.Replace("GPU Fan", "GPU fan");
    }

    /// <summary>
    /// Matches category, sensor type and exact sensor name to give a stable key; anything unmatched
    /// gets null. Memory keys skip hardware whose name contains "Virtual".
    /// </summary>
    private static string? KeyFor(IHardware hw, ISensor s, SensorCategory category) =>
        (category, s.SensorType, s.Name) switch
        {
            (SensorCategory.Cpu, LibreHardwareMonitor.Hardware.SensorType.Load, "CPU Total") => "cpu.load",
            (SensorCategory.Cpu, LibreHardwareMonitor.Hardware.SensorType.Temperature,
                "CPU Package" or "Core (Tctl/Tdie)") => "cpu.temp",
            (SensorCategory.Cpu, LibreHardwareMonitor.Hardware.SensorType.Power, "CPU Package") => "cpu.power",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.Temperature, "GPU Core") => "gpu.temp",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.Temperature, "GPU Hot Spot") => "gpu.hotspot",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.Temperature, "GPU Memory Junction") => "gpu.memtemp",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.Load, "GPU Core") => "gpu.load",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.Power, "GPU Package") => "gpu.power",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.Clock, "GPU Core") => "gpu.clock",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.SmallData, "GPU Memory Used") => "gpu.vram.used",
            (SensorCategory.Gpu, LibreHardwareMonitor.Hardware.SensorType.SmallData, "GPU Memory Total") => "gpu.vram.total",
            (SensorCategory.Memory, LibreHardwareMonitor.Hardware.SensorType.Load, "Memory") when !hw.Name.Contains("Virtual") => "mem.load",
            (SensorCategory.Memory, LibreHardwareMonitor.Hardware.SensorType.Data, "Memory Used") when !hw.Name.Contains("Virtual") => "mem.used",
            _ => null,
        };

    private static void AddCpuClock(List<SensorReading> readings)
    {
        // Averages positive clocks from CPU sensors named "CPU Core…", e.g. 4200 and 4400 give
        // 4300. With no such sensor, no cpu.clock reading is added.
        var cores = readings.Where(r => r is { Category: SensorCategory.Cpu, Kind: SensorKind.Clock }
            && r.Name.StartsWith("CPU Core") && r.Value > 0).Select(r => r.Value!.Value).ToList();
        if (cores.Count > 0)
            readings.Add(new SensorReading("myrgb/cpu/clock", SensorCategory.Cpu, "CPU", "Clock",
                SensorKind.Clock, cores.Average(), "cpu.clock"));

        // The total is used plus available, e.g. 12.5 + 19.5 = 32. If either value is missing, no
        // mem.total reading is added.
        var used = readings.FirstOrDefault(r => r.Key == "mem.used")?.Value;
        var available = readings.FirstOrDefault(r => r.Category == SensorCategory.Memory && r.Name == "Memory Available"
            && !r.Hardware.Contains("Virtual"))?.Value;
        if (used is { } a && available is { } b)
            readings.Add(new SensorReading("myrgb/memory/total", SensorCategory.Memory, "Memory", "Memory Total",
                SensorKind.Data, a + b, "mem.total"));
    }

    private static void AddDrives(List<SensorReading> readings)
    {
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Requiring a positive TotalSize also keeps the load percentage below from
                // dividing by zero.
                if (d.DriveType != DriveType.Fixed || !d.IsReady || d.TotalSize <= 0) continue;
                // "C:\" becomes "C:", which is then used inside the reading ids.
                var letter = d.Name.TrimEnd('\\');
                var name = string.IsNullOrWhiteSpace(d.VolumeLabel) ? letter : $"{letter} {d.VolumeLabel}";
                // Decimal gigabytes: 500,000,000,000 bytes gives 500, and 120 used of 500 gives a
                // load of 24.
                var total = d.TotalSize / 1_000_000_000.0;
                var used = (d.TotalSize - d.TotalFreeSpace) / 1_000_000_000.0;
                readings.Add(new SensorReading($"myrgb/drive/{letter}/load", SensorCategory.Storage, name, "Used",
                    SensorKind.Load, used / total * 100, null));
                readings.Add(new SensorReading($"myrgb/drive/{letter}/used", SensorCategory.Storage, name, "Used space",
                    SensorKind.Data, used, null));
                readings.Add(new SensorReading($"myrgb/drive/{letter}/total", SensorCategory.Storage, name, "Size",
                    SensorKind.Data, total, null));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void AddNetwork(List<SensorReading> readings)
    {
        long rx = 0, tx = 0;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up count, and loopback and tunnel interfaces are skipped.
            if (ni.OperationalStatus != OperationalStatus.Up
                || ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            var st = ni.GetIPStatistics();
            rx += st.BytesReceived;
            tx += st.BytesSent;
        }
        var now = DateTime.UtcNow;
        var dt = (now - _netAt).TotalSeconds;
        double? down = null, up = null;
        // A rate is given only with a prior sample, elapsed time and no drop in either total. A
        // total can drop when an interface leaves the sum. Example: 10,000,000 more bytes over 2 s
        // gives 5,000,000 bytes/s. Otherwise the rate is null.
        if (_netAt != default && dt > 0 && rx >= _rx && tx >= _tx)
        {
            down = (rx - _rx) / dt;
            up = (tx - _tx) / dt;
        }
        // The baseline moves even when the rates are null, so the next call measures from this
        // sample.
        _rx = rx; _tx = tx; _netAt = now;
        readings.Add(new SensorReading("myrgb/net/down", SensorCategory.Network, "Network", "Download", SensorKind.Throughput, down, "net.down"));
        readings.Add(new SensorReading("myrgb/net/up", SensorCategory.Network, "Network", "Upload", SensorKind.Throughput, up, "net.up"));
    }

    /// <summary>
    /// Hardware types not listed fall into Other.
    /// </summary>
    private static SensorCategory Categorize(HardwareType type) => type switch
    {
        HardwareType.Cpu => SensorCategory.Cpu,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => SensorCategory.Gpu,
        HardwareType.Memory => SensorCategory.Memory,
        HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.EmbeddedController => SensorCategory.Motherboard,
        HardwareType.Storage => SensorCategory.Storage,
        HardwareType.Network => SensorCategory.Network,
        _ => SensorCategory.Other,
    };

    /// <summary>
    /// Data and SmallData both map to Data; any unlisted sensor type maps to Other.
    /// </summary>
    private static SensorKind Kind(LibreHardwareMonitor.Hardware.SensorType type) => type switch
    {
        LibreHardwareMonitor.Hardware.SensorType.Temperature => SensorKind.Temperature,
        LibreHardwareMonitor.Hardware.SensorType.Load => SensorKind.Load,
        LibreHardwareMonitor.Hardware.SensorType.Clock => SensorKind.Clock,
        LibreHardwareMonitor.Hardware.SensorType.Fan => SensorKind.Fan,
        LibreHardwareMonitor.Hardware.SensorType.Control => SensorKind.Control,
        LibreHardwareMonitor.Hardware.SensorType.Power => SensorKind.Power,
        LibreHardwareMonitor.Hardware.SensorType.Data or LibreHardwareMonitor.Hardware.SensorType.SmallData => SensorKind.Data,
        LibreHardwareMonitor.Hardware.SensorType.Throughput => SensorKind.Throughput,
        LibreHardwareMonitor.Hardware.SensorType.Voltage => SensorKind.Voltage,
        _ => SensorKind.Other,
    };

    public void Dispose()
    {
        // Calling Dispose before any Read leaves the Computer untouched.
        if (_opened) _computer.Close();
    }
}
