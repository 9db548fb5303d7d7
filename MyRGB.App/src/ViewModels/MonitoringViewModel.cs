/*
 * Turns the host's sensor hub into display text for the monitoring page: four metric cards, three
 * one-line summaries, per-thread load bars, drive usage rows and, when ShowAll is on, a flat list
 * of every reading. Refresh is the single entry point; it reads the hub's latest snapshot once and
 * writes every bound property from it. Fmt, Rate and Describe turn nullable numbers into text,
 * with a dash for a missing value. TempGauge is a separate observable holder for one gauge's
 * label, sensor key, text, percent, brush and availability.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MyRGB.App.Services;
using MyRGB.Core.Sensors;

namespace MyRGB.App.ViewModels;

/// <summary>The monitoring page: CPU, GPU, memory and network cards, per-thread load,
/// drives and, on request, every sensor reading.</summary>
public sealed partial class MonitoringViewModel : ObservableObject
{
    private readonly AppHost _host;

    public MonitoringViewModel(AppHost host)
    {
        _host = host;

        // The line names given here are the ones Refresh later looks up through Line, so renaming
        // one means renaming it in both places.
        Cards =
        [
            Cpu     = new MetricCard("CPU",     "cpu.load",  Color.FromRgb(66, 163, 253),  lineNames: ["Temperature", "Clock", "Power"]),
            Gpu     = new MetricCard("GPU",     "gpu.temp",  Color.FromRgb(86, 219, 143),  lineNames: ["Load", "Hot spot", "Power", "Video memory"]),
            Memory  = new MetricCard("Memory",  "mem.load",  Color.FromRgb(180, 120, 255), lineNames: ["In use", "Installed"]),
            Network = new MetricCard("Network", "net.down",  Color.FromRgb(252, 180, 66),  max: 0, lineNames: ["Upload"])
        ];
    }

    /// <summary>The four cards, in a fixed order.</summary>
    public IReadOnlyList<MetricCard> Cards { get; }
    public MetricCard Cpu { get; }
    public MetricCard Gpu { get; }
    public MetricCard Memory { get; }
    public MetricCard Network { get; }

    /// <summary>Re-reads the sensor hub and updates every number on the page.</summary>
    public void Refresh()
    {
        SensorHub sensors = _host.Sensors;
        IReadOnlyList<SensorReading> latest = sensors.Latest;
        // HasReadings is set before the guard so the view can tell an empty hub apart; when it is
        // false nothing else is touched and every property keeps what the last refresh with
        // readings wrote.
        HasReadings = latest.Count > 0;

        // ---- CPU --------------------------------------------------------
        if (HasReadings)
        {
            // The subtitle is the hardware name of the first CPU-category reading, or empty when
            // there is none.
            Cpu.Subtitle = latest.FirstOrDefault(static r => r.Category == SensorCategory.Cpu)?.Hardware ?? "";
            Cpu.Value = Fmt(sensors.Get("cpu.load"), "0");
            Cpu.Unit = "% load";
            Cpu.History = sensors.History("cpu.load");

            // A missing CPU temperature shows a hint pointing to the Cooling page instead of a
            // dash.
            Cpu.Line("Temperature").Value = sensors.Get("cpu.temp") is { } t
                ? $"{t:0} °C" : "needs the helper (see Cooling)";
            // The clock reading is in MHz and shown in GHz, so 3450 becomes "3.45 GHz".
            Cpu.Line("Clock").Value = sensors.Get("cpu.clock") is { } mhz
                ? $"{mhz / 1000:0.00} GHz" : "–";
            // A power reading of zero or below counts as absent and shows a dash.
            Cpu.Line("Power").Value = sensors.Get("cpu.power") is { } w && w > 0
                ? $"{w:0} W" : "–";

            CpuTempMissing = sensors.Get("cpu.temp") is null;
            // Join drops the temperature part when it is null: load 37 and temperature 61.4 give
            // "37% · 61 °C", load alone gives "37%".
            CpuSummary = Join(Fmt(sensors.Get("cpu.load"), "0", "%"),
                sensors.Get("cpu.temp") is { } temp ? $"{temp:0} °C" : null);

            GpuSummary = Join(Fmt(sensors.Get("gpu.load"), "0", "%"),
                sensors.Get("gpu.temp") is { } gt ? $"{gt:0} °C" : null);
            MemorySummary = Fmt(sensors.Get("mem.load"), "0", "% used");

            // ---- GPU ----------------------------------------------------
            Gpu.Subtitle = latest.FirstOrDefault(static r => r.Category == SensorCategory.Gpu)?.Hardware ?? "";
            Gpu.Value = Fmt(sensors.Get("gpu.temp"), "0");
            Gpu.Unit = "°C";
            Gpu.History = sensors.History("gpu.temp");

            Gpu.Line("Load").Value = Fmt(sensors.Get("gpu.load"), "0", " %");
            Gpu.Line("Hot spot").Value = Fmt(sensors.Get("gpu.hotspot"), "0", " °C");
            Gpu.Line("Power").Value = Fmt(sensors.Get("gpu.power"), "0", " W");
            // Both used and total must be present; 3.4 and 8 read "3.4 / 8 GB".
            Gpu.Line("Video memory").Value = sensors.Get("gpu.vram.used") is { } vramUsed
                && sensors.Get("gpu.vram.total") is { } total
                    ? $"{vramUsed:0.0} / {total:0} GB" : "–";

            // ---- Memory -------------------------------------------------
            Memory.Subtitle = "System memory";
            Memory.Value = Fmt(sensors.Get("mem.load"), "0");
            Memory.Unit = "% used";
            Memory.History = sensors.History("mem.load");
            Memory.Line("In use").Value = Fmt(sensors.Get("mem.used"), "0.0", " GB");
            Memory.Line("Installed").Value = Fmt(sensors.Get("mem.total"), "0", " GB");

            // ---- Network ------------------------------------------------
            (string downRate, string downUnit) = Rate(sensors.Get("net.down"));
            Network.Subtitle = "All adapters";
            Network.Value = downRate;
            Network.Unit = downUnit + " down";
            Network.History = sensors.History("net.down");
            (string upRate, string upUnit) = Rate(sensors.Get("net.up"));
            Network.Line("Upload").Value = upRate + " " + upUnit;

            // ---- CPU threads + drives — the list can change length, so rebuild it ------
            const string CoreMark = "CPU Core #";
            // Per-thread load readings are preferred; only when none exist does the list fall back
            // to readings whose names start with the per-core prefix.
            List<SensorReading> threads = latest.Where(static r =>
                r.Category == SensorCategory.Cpu && r.Kind == SensorKind.Load && r.Name.Contains("Thread")).ToList();
            if (threads.Count == 0)
                threads = latest.Where(r => r.Category == SensorCategory.Cpu && r.Kind == SensorKind.Load
                    && r.Name.StartsWith(CoreMark)).ToList();

            while (Threads.Count < threads.Count) Threads.Add(new ThreadLoad());
            while (Threads.Count > threads.Count) Threads.RemoveAt(Threads.Count - 1);
            // Threads is grown or trimmed at its end rather than cleared, so existing items are
            // reused and only their Percent changes; a null value shows as 0.
            for (int i = 0; i < threads.Count; i++) Threads[i].Percent = threads[i].Value ?? 0;

            List<SensorReading> drives = latest
                .Where(static r => r.Category == SensorCategory.Storage && r.Kind == SensorKind.Load)
                .ToList();

            // Drives is rebuilt only when the count or any name at the same position differs,
            // otherwise items are updated in place; the count test runs first, so the name
            // comparison only indexes Drives when both lists have equal length.
            if (drives.Count != Drives.Count || drives.Where((_, i) => drives[i].Hardware != Drives[i].Name).Any())
            {
                Drives.Clear();
                foreach (SensorReading d in drives) Drives.Add(new DriveViewModel { Name = d.Hardware });
            }

            for (int i = 0; i < drives.Count; i++)
            {
                // Used space and size are matched by the drive's hardware name; size 512 and used
                // 200 give "312 GB free of 512 GB", and if either is missing the detail is empty.
                double? used = latest.FirstOrDefault(r => r.Hardware == drives[i].Hardware && r.Name == "Used space")?.Value;
                double? size = latest.FirstOrDefault(r => r.Hardware == drives[i].Hardware && r.Name == "Size")?.Value;
                Drives[i].Percent = drives[i].Value ?? 0;
                Drives[i].Detail = used is not null && size is not null
                    ? $"{size - used:0} GB free of {size:0} GB" : "";
            }

            // ---- every sensor, if you have asked for them -----------------
            if (ShowAll)
            {
                // The full list is refilled only while ShowAll is on, keeping only readings that
                // have a value, sorted by category, then hardware, then kind; when ShowAll is off
                // it keeps its last contents.
                AllSensors.Clear();
                foreach (SensorReading r in latest.Where(static r => r.Value is not null)
                                                  .OrderBy(static r => r.Category)
                                                  .ThenBy(static r => r.Hardware)
                                                  .ThenBy(static r => r.Kind))
                {
                    AllSensors.Add(new SensorRow(r.Hardware, r.Name, Describe(r)));
                }
            }
        }
    }

    private static string Join(string first, string? second) =>
        second is null ? first : $"{first} · {second}";

    /// <summary>
    /// Formats with the current culture; 42.6 with "0" and " %" gives "43 %", and null gives a dash
    /// without the suffix.
    /// </summary>
    private static string Fmt(double? value, string format, string suffix = "") =>
        value is { } v ? v.ToString(format, CultureInfo.CurrentCulture) + suffix : "–";

    /// <summary>A byte rate, scaled up — <c>123 KB/s</c>, not <c>123456 B/s</c>.</summary>
    private static (string Number, string Unit) Rate(double? bytesPerSecond)
    {
        if (bytesPerSecond is not { } b) return ("–", "B/s");
        // Thresholds are decimal: 1,500,000 gives "1.5" MB/s, 123,456 gives "123" KB/s, 999 stays
        // "999" B/s.
        return b switch
        {
            >= 1_000_000 => ((bytesPerSecond.Value / 1_000_000).ToString("0.0", CultureInfo.CurrentCulture), "MB/s"),
            >= 1_000 => ((bytesPerSecond.Value / 1_000).ToString("0", CultureInfo.CurrentCulture), "KB/s"),
            _ => (bytesPerSecond.Value.ToString("0", CultureInfo.CurrentCulture), "B/s")
        };
    }

    /// <summary>How a reading reads, with its unit.</summary>
    public static string Describe(SensorReading r) => r.Value is not { } v ? "–" : r.Kind switch
    {
        SensorKind.Temperature => $"{v:0.0} °C",
        SensorKind.Load or SensorKind.Control => $"{v:0} %",
        SensorKind.Clock => $"{v:0} MHz",
        SensorKind.Fan => $"{v:0} RPM",
        SensorKind.Power => $"{v:0.0} W",
        SensorKind.Data => $"{v:0.0} GB",
        SensorKind.Throughput => Rate(v) is var (n, u) ? $"{n} {u}" : "–",
        SensorKind.Voltage => $"{v:0.000} V",
        _ => v.ToString("0.##", CultureInfo.CurrentCulture)
    };

    [ObservableProperty]
    private bool _showAll;

    /// <summary>
    /// Switching ShowAll runs a refresh at once, so the full list fills without waiting for the
    /// next regular refresh.
    /// </summary>
    partial void OnShowAllChanged(bool value) => Refresh();

    [ObservableProperty]
    private bool _hasReadings;

    /// <summary>
    /// True when the hub has readings but no CPU temperature; the view can use it to point at the
    /// helper.
    /// </summary>
    [ObservableProperty]
    private bool _cpuTempMissing;

    /// <summary>
    /// Bound per-thread bars, kept the same length as the thread readings found by Refresh.
    /// </summary>
    public ObservableCollection<ThreadLoad> Threads { get; } = [];

    public ObservableCollection<DriveViewModel> Drives { get; } = [];

    public ObservableCollection<SensorRow> AllSensors { get; } = [];

    [ObservableProperty]
    private string _cpuSummary = "–";

    [ObservableProperty]
    private string _gpuSummary = "–";

    [ObservableProperty]
    private string _memorySummary = "–";
}

/// <summary>One temperature gauge: its label, the sensor key it reads, and how it is shown.</summary>
public sealed partial class TempGauge : ObservableObject
{
    private readonly string _label;
    private readonly string _key;

    /// <summary>
    /// A new gauge shows a dash with a gray brush until its value, percent and brush are set.
    /// </summary>
    public TempGauge(string label, string key)
    {
        _label = label;
        _key = key;
        _value = "–";
        _brush = Brushes.Gray;
    }

    public string Label => _label;

    public string Key => _key;

    [ObservableProperty]
    private string _value;

    [ObservableProperty]
    private double _percent;

    [ObservableProperty]
    private IBrush _brush;

    [ObservableProperty]
    private bool _available;
}
