using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using Avalonia;

namespace MyRGB.App;

internal class Program
{
    /// <summary>True when the process was elevated; cached for the tray.</summary>
    public static bool IsElevated { get; } = CheckElevated();

    private const string HandoverName = @"Local\MyRGB.Handover";

    /// <summary>
    /// Signalled by an elevated instance asking to take over, served by the
    /// non-elevated instance.
    /// </summary>
    public static EventWaitHandle? Handover { get; private set; }

    /// <summary>
    /// Set by "--minimized" — the startup launch.
    /// </summary>
    public static bool StartMinimized { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Matched case-insensitively anywhere in the argument list.
        StartMinimized = Array.Exists(args, a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));

        // One running instance at a time.
        using var mutex = new Mutex(true, @"Local\MyRGB.App", out bool createdNew);
        // A second launch never starts the UI unless it wins the takeover.
        if (!createdNew)
        {
            // Only an elevated launch may take over from the running instance.
            if (!(IsElevated && TakeOver(mutex)))
            {
                // A minimized (startup) launch into a running instance exits silently rather than
                // popping the window.
                if (!StartMinimized) RequestShow(); // double-click on a running tray → Settings page
                return;
            }
        }

        // The non-elevated instance serves the handover event for its entire lifetime.
        if (!IsElevated && OperatingSystem.IsWindows())
            Handover = new EventWaitHandle(false, EventResetMode.AutoReset, HandoverName);

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    private static bool CheckElevated()
    {
        // Elevation is only checked on Windows; elsewhere the app always counts as not elevated.
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Signals the running instance to take over, then waits for it to release
    /// the mutex. False when no instance answers within 20 s.
    /// </summary>
    private static bool TakeOver(Mutex mutex)
    {
        // No handover event means no non-elevated instance is serving it, so there is nothing to
        // take over from.
        if (!OperatingSystem.IsWindows() || !EventWaitHandle.TryOpenExisting(HandoverName, out var handshake))
            return false;

        // Disposing only closes this process's handle; the event stays alive while the running
        // instance holds it open.
        using (handshake) handshake.Set();      // AutoReset: the signal can't outlive the request
        // Waits for the running instance to exit and release the mutex; only then does this
        // process own the single-instance slot.
        try { return mutex.WaitOne(TimeSpan.FromSeconds(20)); }
        catch (AbandonedMutexException) { return true; }    // the other instance died instead: the mutex is ours anyway
    }

    /// <summary>Relaunches this same app elevated; false when the UAC prompt is declined.</summary>
    public static bool RestartElevated()
    {
        try
        {
            // The "runas" verb needs shell execute; a declined prompt surfaces as Win32Exception.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // declined UAC prompt (1223)
        }
    }

    /// <summary>Runs one of the bundled helpers elevated.</summary>
    public static bool Elevate(string fileName, string arguments)
    {
        try
        {
            var start = new ProcessStartInfo(fileName) { UseShellExecute = true, Verb = "runas", Arguments = arguments, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(start);
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A double-click on an already-running app lands here: ask the running
    /// instance to show Settings and go away. Best effort — if the port is
    /// gone, the new process quietly does nothing.
    /// </summary>
    private static void RequestShow()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            http.DefaultRequestHeaders.Add("X-MyRGB", "app");
            // Blocks for at most the 2 s timeout; any failure is swallowed since this process
            // exits next.
            http.PostAsync($"http://localhost:{6743}/api/app/show", null).GetAwaiter().GetResult();
        }
        catch (Exception) { }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
