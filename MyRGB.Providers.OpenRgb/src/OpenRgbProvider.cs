/*
 * Connects to an OpenRGB SDK server and shows each of its controllers as one device, switched to
 * custom mode. DiscoverAsync does all the work, one call at a time behind _gate: it connects when
 * there is no live client, then reads the controller list again only while _stale is set. The
 * client's events come back through OnDeviceListUpdated and OnDisconnected, which set state and
 * raise DevicesChanged so the host can call DiscoverAsync again. ConnectAsync may start OpenRGB
 * through Launch, but at most once per provider instance.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MyRGB.Core.Devices;

namespace MyRGB.Providers.OpenRgb;

/// <summary>
/// Every controller of an OpenRGB SDK server, one device each, switched to its custom (direct) mode.
/// </summary>
public sealed class OpenRgbProvider : IDeviceProvider
{
    private readonly OpenRgbOptions _options;
    private readonly ILogger _log;
    /// <summary>
    /// Lets only one DiscoverAsync at a time replace the client or read controllers, so two calls
    /// never interleave requests on one connection.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private OpenRgbClient? _client;
    private IReadOnlyList<IRgbDevice> _devices = [];
    /// <summary>
    /// Volatile because the client's DeviceListUpdated callback sets it while DiscoverAsync reads
    /// it. It starts true so the first discovery reads the list.
    /// </summary>
    private volatile bool _stale = true;
    /// <summary>
    /// Set on the first failed connection when AutoStart is on and never cleared, so later
    /// reconnects never launch OpenRGB again.
    /// </summary>
    private bool _launched;

    public OpenRgbProvider(OpenRgbOptions options, ILogger<OpenRgbProvider>? log = null)
    {
        _options = options;
        _log = log ?? NullLogger<OpenRgbProvider>.Instance;
    }

    public string Id => "openrgb";
    public string DisplayName => "OpenRGB";
    /// <summary>Below the native providers, so their devices win the same hardware.</summary>
    public int Priority => 0;
    public ProviderStatus Status { get; private set; }
    public string StatusMessage { get; private set; } = "";
    public event EventHandler? DevicesChanged;

    public async Task<IReadOnlyList<IRgbDevice>> DiscoverAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Matches both a missing client and one that no longer reports Connected.
            if (_client is not { Connected: true })
            {
                if (_client is not null) await _client.DisposeAsync();
                _client = null;
                Set(ProviderStatus.Connecting, $"Connecting to {_options.Host}:{_options.Port}");
                _client = await ConnectAsync(ct);
                // ConnectAsync has already set the Error status when it gives null, so only the
                // device list is cleared here.
                if (_client is null) return _devices = [];
                // Handlers are attached only to a fresh client, so each client gets them once.
                _client.DeviceListUpdated += OnDeviceListUpdated;
                _client.Disconnected += OnDisconnected;
                // A new connection may see a different server, so its list is read whatever the
                // old flag said.
                _stale = true;
            }

            if (_stale)
            {
                // Cleared before reading, so a change announced during the read is read again.
                _stale = false;
                var count = await _client.GetControllerCountAsync(ct);
                var devices = new List<IRgbDevice>(count);
                for (var i = 0u; i < count; i++)
                {
                    var data = await _client.GetControllerAsync(i, ct);
                    // Each controller is put in custom mode while it is listed, so its device can
                    // be driven directly.
                    await _client.SetCustomModeAsync(i, ct);
                    devices.Add(new OpenRgbDevice(_client, i, data));
                }
                // The list is replaced only after every controller was read, so a partial list is
                // never returned.
                _devices = devices;
            }
            Set(ProviderStatus.Connected, _devices.Count == 1 ? "1 device" : $"{_devices.Count} devices");
            return _devices;
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or TimeoutException)
        {
            _log.LogWarning(ex, "Reading OpenRGB's devices failed");
            Set(ProviderStatus.Error, "OpenRGB stopped answering: " + ex.Message);
            return _devices = [];
        }
        finally { _gate.Release(); }
    }

    /// <summary>Connects; when nothing answers and AutoStart is on, launches OpenRGB once and retries for ten seconds.</summary>
    private async Task<OpenRgbClient?> ConnectAsync(CancellationToken ct)
    {
        // The deadline starts at the current time, so a failure that launches nothing ends the
        // loop at once; with AutoStart off there is exactly one attempt.
        var deadline = DateTime.UtcNow;
        while (true)
        {
            try
            {
                var client = await OpenRgbClient.ConnectAsync(_options.Host, _options.Port, "MyRGB", ct);
                _log.LogInformation("Connected to OpenRGB at {Host}:{Port} (protocol {Version})", _options.Host, _options.Port, client.ProtocolVersion);
                return client;
            }
            catch (Exception ex) when (ex is SocketException or IOException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // This catch also takes an OperationCanceledException that the caller did not ask
                // for, such as a connect timing out; one the caller asked for propagates.
                if (!_launched && _options.AutoStart)
                {
                    _launched = true;
                    // Only a launch reported as started gives ten more seconds; at 500 ms between
                    // attempts that is about twenty more tries.
                    if (Launch()) deadline = DateTime.UtcNow.AddSeconds(10);
                }
                if (DateTime.UtcNow >= deadline)
                {
                    Set(ProviderStatus.Error, $"OpenRGB isn't running on {_options.Host}:{_options.Port}");
                    return null;
                }
                // A cancelled token throws here and leaves DiscoverAsync, whose catch does not
                // take OperationCanceledException; its finally still releases the gate.
                await Task.Delay(500, ct);
            }
        }
    }

    /// <summary>
    /// On Windows runs the scheduled task (made with administrator rights, so OpenRGB reaches SMBus
    /// devices); where that fails, starts OpenRGB from ExecutablePath or its standard location.
    /// </summary>
    private bool Launch()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Waits up to five seconds for schtasks; if it hasn't exited by then or exits with
                // a nonzero code, the code goes on to start the executable itself.
                using var task = Process.Start(new ProcessStartInfo("schtasks", ["/Run", "/TN", _options.LaunchTask]) { UseShellExecute = false, CreateNoWindow = true })!;
                task.WaitForExit(5000);
                if (task.HasExited && task.ExitCode == 0)
                {
                    _log.LogInformation("Started OpenRGB through the task {Task}", _options.LaunchTask);
                    return true;
                }
            }
            var path = _options.ExecutablePath ?? (OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenRGB", "OpenRGB.exe")
                : "openrgb");
            _log.LogInformation("Starting {Path}", path);
            // The port given to OpenRGB is the one ConnectAsync connects to. The process is not
            // waited for; only its handle is disposed.
            Process.Start(new ProcessStartInfo(path, ["--server", "--server-port", _options.Port.ToString()]) { UseShellExecute = false })?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // The exception Process.Start throws when the file can't be started; the false result
            // leaves the deadline unchanged, so ConnectAsync gives up.
            _log.LogInformation("OpenRGB could not be started: {Reason}", ex.Message);
            return false;
        }
    }

    private void OnDeviceListUpdated()
    {
        // Only marks the list; the controllers are read again on the next DiscoverAsync.
        _stale = true;
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnDisconnected(Exception? error)
    {
        // The client is left in place; the next DiscoverAsync replaces it when it no longer
        // reports Connected.
        _log.LogWarning(error, "Lost the connection to OpenRGB");
        Set(ProviderStatus.Error, "Lost the connection to OpenRGB");
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Set(ProviderStatus status, string message)
    {
        Status = status;
        StatusMessage = message;
    }

    public async ValueTask DisposeAsync()
    {
        if (_client is not null) await _client.DisposeAsync();
        _client = null;
        Set(ProviderStatus.Stopped, "");
    }
}
