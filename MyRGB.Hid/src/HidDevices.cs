using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HidSharp;
using Microsoft.Win32.SafeHandles;

namespace MyRGB.Hid;

/// <summary>One top-level collection of a HID interface. Report lengths count the report-ID byte.</summary>
public sealed record HidInterface(string Path, ushort UsagePage, ushort Usage,
    int InputReportLength, int OutputReportLength, int FeatureReportLength);

/// <summary>
/// HID devices found and opened by Windows-style path fragments ("vid_046d&amp;pid_c539&amp;mi_02").
/// HidSharp enumerates; the streams are plain file streams whose reads honour cancellation.
/// </summary>
public static partial class HidDevices
{
    public static IEnumerable<HidInterface> Find(string fragment)
    {
        var m = Fragment().Match(fragment);
        if (!m.Success) return [];
        int vid = Convert.ToInt32(m.Groups[1].Value, 16), pid = Convert.ToInt32(m.Groups[2].Value, 16);
        int? mi = m.Groups[3].Success ? Convert.ToInt32(m.Groups[3].Value, 16) : null;
        var found = new List<HidInterface>();
        foreach (var device in DeviceList.Local.GetHidDevices(vid, pid))
        {
            if (mi is { } wanted && InterfaceNumber(device.DevicePath) != wanted) continue;
            try
            {
                var path = OperatingSystem.IsWindows() ? device.DevicePath : device.GetFileSystemName();
                foreach (var item in device.GetReportDescriptor().DeviceItems)
                {
                    var usage = item.Usages.GetAllValues().FirstOrDefault();
                    found.Add(new HidInterface(path, (ushort)(usage >> 16), (ushort)usage,
                        item.InputReports.Select(r => r.Length).DefaultIfEmpty().Max(),
                        item.OutputReports.Select(r => r.Length).DefaultIfEmpty().Max(),
                        item.FeatureReports.Select(r => r.Length).DefaultIfEmpty().Max()));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
        }
        return found;
    }

    /// <summary>The USB interface number: "mi_02" in a Windows path, "1-4:1.2/" in a Linux sysfs path.</summary>
    internal static int? InterfaceNumber(string devicePath)
    {
        var m = OperatingSystem.IsWindows() ? WindowsInterface().Match(devicePath) : LinuxInterface().Match(devicePath);
        return m.Success ? Convert.ToInt32(m.Groups[1].Value, OperatingSystem.IsWindows() ? 16 : 10) : null;
    }

    /// <summary>A stream of input and output reports; one report per read, report ID first.</summary>
    public static FileStream Open(string path) => OperatingSystem.IsWindows()
        ? new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, FileOptions.Asynchronous)
        : new PollingStream(File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

    public static SafeFileHandle OpenForFeatures(string path) =>
        File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

    /// <summary>Sends a feature report; <paramref name="report"/>[0] is the report ID.</summary>
    public static bool SetFeature(SafeFileHandle handle, byte[] report) => OperatingSystem.IsWindows()
        ? HidD_SetFeature(handle, report, report.Length)
        : ioctl((int)handle.DangerousGetHandle(), 0xC0004806u | ((uint)report.Length << 16), report) >= 0;

    /// <summary>Reads a feature report into <paramref name="report"/>, whose [0] names the report ID.</summary>
    public static bool GetFeature(SafeFileHandle handle, byte[] report) => OperatingSystem.IsWindows()
        ? HidD_GetFeature(handle, report, report.Length)
        : ioctl((int)handle.DangerousGetHandle(), 0xC0004807u | ((uint)report.Length << 16), report) >= 0;

    [DllImport("hid.dll")]
    private static extern bool HidD_SetFeature(SafeFileHandle handle, byte[] report, int length);
    [DllImport("hid.dll")]
    private static extern bool HidD_GetFeature(SafeFileHandle handle, byte[] report, int length);
    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, nuint request, byte[] data);

    [GeneratedRegex("vid_([0-9a-f]{4})&pid_([0-9a-f]{4})(?:&mi_([0-9a-f]{2}))?", RegexOptions.IgnoreCase)]
    private static partial Regex Fragment();
    [GeneratedRegex("mi_([0-9a-f]{2})", RegexOptions.IgnoreCase)]
    private static partial Regex WindowsInterface();
    [GeneratedRegex(@"/\d+-[\d.]+:\d+\.(\d+)/")]
    private static partial Regex LinuxInterface();
}
