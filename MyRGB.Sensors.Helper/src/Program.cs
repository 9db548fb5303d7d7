using MyRGB.Core.Sensors;

namespace MyRGB.Sensors.Helper;

/// <summary>
/// The sensor helper: reads the hardware sensors and serves the readings to user-level processes over a named pipe.
///
/// Pass identities with '--allow' (or '-a') to let additional users connect to the pipe.
/// Log: %AppData%\MyRGB\logs\helper.log.
/// </summary>
internal static class Program
{
    private const string SingleInstance = @"Local\MyRGB.Sensors.Helper";

    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 1;
        }

        // The mutex is held for the whole of Main, so a second launch in the same session sees
        // first == false and exits with 0 rather than reporting an error.
        using var single = new Mutex(true, SingleInstance, out bool first);
        if (!first)
        {
            // another instance is already running
            return 0;
        }

        // Pairs each argument with the next one, so "--allow X" yields X; a trailing "--allow"
        // with no value is dropped, and repeated flags add every value.
        string[] allowedIdentities = args.Zip(args.Skip(1))
            .Where(p => p.First is "--allow" or "-a")
            .Select(p => p.Second)
            .ToArray();

        Action<string> log = OpenLog();
        log("helper starting" + (allowedIdentities.Length > 0 ? $" (pipe also allowed to {string.Join(", ", allowedIdentities)})" : ""));

        ISensorSource source;
        try
        {
            source = new HardwareSensors();
        }
        catch (Exception ex)
        {
            log($"could not open the hardware: {ex.Message}");
            return 1;
        }

        var server = new SensorPipeServer(source, pipeName: SensorPipe.PipeName, allowedIdentities: allowedIdentities);
        try
        {
            server.Start();
            log("serving");
            // The pipe server does its work on its own threads, so the main thread just blocks
            // forever to keep the process alive.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
        finally
        {
            server.Dispose();
        }
    }

    /// <summary>Opens the log file this helper appends to; logging is best-effort.</summary>
    private static Action<string> OpenLog()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MyRGB", "logs");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "helper.log");
            // Each message reopens and appends to the file, so no handle stays open; an
            // IOException only loses that one line.
            return message =>
            {
                try
                {
                    File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
                catch (IOException)
                {
                    // best-effort
                }
            };
        }
        catch (Exception)
        {
            // If the log folder cannot be resolved or created, messages are silently discarded.
            return _ => { };
        }
    }
}
