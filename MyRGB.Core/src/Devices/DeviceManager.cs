using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MyRGB.Core.Devices;

/// <summary>
/// Owns the registered device providers and the device list built from them.
///
/// Registration is the extension point: a future transport implements
/// <see cref="IDeviceProvider"/> and is added here, and effects keep
/// addressing devices by id without knowing which transport drives them.
/// </summary>
/// <remarks>
/// Where several providers expose the same physical hardware, the one with the
/// higher <see cref="IDeviceProvider.Priority"/> owns it.
/// </remarks>
public sealed class DeviceManager : IAsyncDisposable
{
    private readonly ILogger _log;
    private readonly List<IDeviceProvider> _providers = [];
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private IReadOnlyList<IRgbDevice> _devices = Array.Empty<IRgbDevice>();

    public DeviceManager(ILogger<DeviceManager>? log = null)
    {
        _log = log ?? NullLogger<DeviceManager>.Instance;
    }

    public IReadOnlyList<IDeviceProvider> Providers => _providers;
    public IReadOnlyList<IRgbDevice> Devices => _devices;

    public event EventHandler? DevicesChanged;

    public void AddProvider(IDeviceProvider provider)
    {
        _providers.Add(provider);
        // Each provider change triggers a full rebuild across all providers. Failures are logged
        // here because an async void handler has no caller to throw to.
        provider.DevicesChanged += async (_, _) =>
        {
            // Raised by providers, possibly on arbitrary threads.
            // State is cached here so readers see consistent snapshots.
            try { await RefreshAsync(); }
            catch (Exception ex) { _log.LogWarning(ex, "Refresh after {Provider} change failed", provider.Id); }
        };
    }

    /// <summary>Ask every provider what it currently manages and rebuild the device list.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Refreshes run one at a time, so a provider event arriving mid-refresh waits and then
        // rebuilds again rather than interleaving.
        await _refreshLock.WaitAsync(ct);
        try
        {
            var found = new List<(IDeviceProvider Provider, IRgbDevice Device)>();
            // A copy, because a provider may still be registered while this refresh runs.
            foreach (var provider in _providers.ToArray())
            {
                try
                {
                    foreach (var device in await provider.DiscoverAsync(ct))
                        found.Add((provider, device));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning(ex, "Provider {Provider} discovery failed", provider.Id);
                }
            }

            _devices = Merge(found);
            _log.LogInformation("{Count} devices available", _devices.Count);
        }
        finally
        {
            _refreshLock.Release();
        }

        // The event is raised after the lock is released, so a handler that calls RefreshAsync
        // does not deadlock.
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Collapse providers' results into unique devices, by <see cref="IRgbDevice.HardwareKey"/>.
    /// A device from a provider of higher priority replaces one already claimed under
    /// the same key; otherwise the first result wins.
    /// </summary>
    internal static IReadOnlyList<IRgbDevice> Merge(IEnumerable<(IDeviceProvider Provider, IRgbDevice Device)> found)
    {
        var devices = new List<IRgbDevice>();
        var claim = new Dictionary<string, (int Priority, int Index)>(StringComparer.OrdinalIgnoreCase);

        foreach (var (provider, device) in found)
        {
            // Devices without a hardware key are never merged; each is always kept.
            if (device.HardwareKey is { } key && claim.TryGetValue(key, out var claimant))
            {
                // On equal priority the existing claimant stays, so the earlier provider in
                // registration order wins ties.
                if (provider.Priority > claimant.Priority)
                {
                    // This provider owns the hardware: take its slot and route future
                    // writes through it.
                    devices[claimant.Index] = device;
                    // The replacement keeps the original slot, so device order follows first
                    // sighting, not ownership.
                    claim[key] = (provider.Priority, claimant.Index);
                }
                continue;
            }

            if (device.HardwareKey is { } k)
                claim[k] = (provider.Priority, devices.Count);
            devices.Add(device);
        }

        return devices;
    }

    public async ValueTask DisposeAsync()
    {
        // Each provider is disposed even if an earlier one throws.
        foreach (var provider in _providers)
        {
            try { await provider.DisposeAsync(); }
            catch (Exception ex) { _log.LogWarning(ex, "Disposing {Provider} failed", provider.Id); }
        }
    }
}
