/*
 * Exposes at most one keyboard. DiscoverAsync, serialized by a semaphore, searches by the
 * keyboard's path fragment for an interface on the vendor usage page with 1025-byte output
 * reports, opens it and keeps it across scans. A keyboard that has faulted is disposed on the next
 * scan and a new one is looked for; its Lost event is relayed as DevicesChanged. Status and
 * StatusMessage record the outcome of the latest scan.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MyRGB.Core.Devices;
using MyRGB.Hid;

namespace MyRGB.Providers.Corsair;

/// <summary>
/// Corsair keyboards driven natively over the vendor usage page 0xFF42.
/// </summary>
public sealed class CorsairProvider : IDeviceProvider, IAsyncDisposable
{
    public const string ProviderId = "corsair";

    /// <summary>
    /// The keyboard's main interface, opened by its path.
    /// </summary>
    private const string VanguardPath = @"vid_1b1c&pid_2b0e&mi_02";
    private const ushort VendorUsagePage = 0xFF42;

    private readonly ILogger _log;
    private CorsairKeyboard? _keyboard;
    /// <summary>
    /// Keeps overlapping discoveries from opening the keyboard twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CorsairProvider(ILogger<CorsairProvider>? log = null) => _log = log ?? NullLogger<CorsairProvider>.Instance;

    public string Id => ProviderId;
    public string DisplayName => "Corsair";
    public int Priority => 10;
    public ProviderStatus Status { get; private set; }
    public string StatusMessage { get; private set; }
    public event EventHandler? DevicesChanged;

    public async Task<IReadOnlyList<IRgbDevice>> DiscoverAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The device can drop off the bus between scans; a dead handle must not
            // make a freshly arrived keyboard unreachable until restart.
            if (_keyboard is { Faulted: true }) { await _keyboard.DisposeAsync(); _keyboard = null; }

            if (_keyboard == null)
            {
                // Enumeration runs on the thread pool; the token only stops it from starting.
                HidInterface? iface = await Task.Run(() =>
                    HidDevices.Find(VanguardPath).FirstOrDefault(i => i.UsagePage == VendorUsagePage && i.OutputReportLength == Bragi.ReportLength), ct);
                if (iface == null)
                {
                    Set(ProviderStatus.Connected, "no devices");
                    return [];
                }
                try
                {
                    _keyboard = await CorsairKeyboard.OpenAsync(iface, _log, ct);
                    // Lost is raised from the keyboard's read loop; listeners are told to rescan,
                    // and the next DiscoverAsync replaces the faulted keyboard.
                    _keyboard.Lost += () => DevicesChanged?.Invoke(this, EventArgs.Empty);
                    _log.LogInformation("Opened {Device} natively", _keyboard.Name);
                }
                catch (Exception ex) when (ex is IOException or TimeoutException)
                {
                    // Only I/O and timeout failures become an Error status; other exceptions reach
                    // the caller. _keyboard stays null, so the next scan tries again.
                    _log.LogWarning(ex, "Could not take control of the Corsair keyboard");
                    Set(ProviderStatus.Error, "Keyboard found but not responding: " + ex.Message);
                    return [];
                }
            }

            // Reached both for a keyboard kept from an earlier scan and for one opened just now.
            Set(ProviderStatus.Connected, "1 device");
            return [_keyboard];
        }
        finally { _gate.Release(); }
    }

    private void Set(ProviderStatus status, string message)
    {
        Status = status;
        StatusMessage = message;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing the keyboard sends its release sequence, returning lighting to the device's
        // own controller.
        if (_keyboard != null) await _keyboard.DisposeAsync();
        _keyboard = null;
        Set(ProviderStatus.Stopped, "");
    }
}
