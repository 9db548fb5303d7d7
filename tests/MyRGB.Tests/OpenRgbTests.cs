/*
 * Runs OpenRgbProvider against the in-process OpenRGB stub server over a real socket. Discovery
 * has to map each stub controller to a device with its name, type, LEDs, hardware key and zones.
 * Colours written through ApplyAsync have to arrive as frames on the server. Resizing a zone
 * raises DevicesChanged, and the next discovery sees the new size. With no listener on the port,
 * the provider reports Error and finds nothing. The controller parser is also checked on
 * serialized bytes for protocol versions 0 and 4.
 */
using MyRGB.Core;
using MyRGB.Core.Devices;
using MyRGB.Providers.OpenRgb;
using OpenRgbStub;

namespace MyRGB.Tests;

public class OpenRgbTests
{
    [Fact]
    public async Task Provider_discovers_the_servers_controllers_pushes_colours_and_resizes_a_zone()
    {
        // The stub binds the port given as 0, and the provider is pointed at whatever server.Port
        // reports.
        using var server = new StubServer(0);
        await using var provider = new OpenRgbProvider(new OpenRgbOptions { Port = server.Port });
        var devices = await provider.DiscoverAsync();

        Assert.Equal(ProviderStatus.Connected, provider.Status);
        Assert.Equal(["Stub LED Strip", "Stub Keyboard"], devices.Select(d => d.Name));
        Assert.Equal([DeviceType.LedStrip, DeviceType.Keyboard], devices.Select(d => d.Type));
        Assert.Equal([8, 8], devices.Select(d => d.Leds.Count));
        Assert.Equal("usb:1234:5678", devices[0].HardwareKey);
        Assert.Equal(new ZoneInfo("Keys", 0, 8), Assert.Single(devices[1].Zones));
        Assert.Equal(new ResizableZone("Strip", 8, 1, 60), Assert.Single(((IResizableDevice)devices[0]).ResizableZones));
        Assert.Empty(((IResizableDevice)devices[1]).ResizableZones);
        // The server records controllers switched to custom mode after discovery. This happens
        // asynchronously, so the test polls.
        Assert.True(CoreTests.WaitFor(() => server.CustomMode.Count == 2));

        var colors = Enumerable.Range(0, 8).Select(i => new Rgb((byte)i, 100, 200)).ToArray();
        await devices[0].ApplyAsync(colors);
        // Frames is keyed by controller index. LED 7 must carry (7, 100, 200), as built on the
        // line above.
        Assert.True(CoreTests.WaitFor(() => server.Frames.TryGetValue(0, out var f) && f[7].SequenceEqual(new byte[] { 7, 100, 200 })));

        var changed = new TaskCompletionSource();
        // Subscribed before the resize so the change event cannot fire before anyone is listening.
        provider.DevicesChanged += (_, _) => changed.TrySetResult();
        await ((IResizableDevice)devices[0]).ResizeZoneAsync("Strip", 12);
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        devices = await provider.DiscoverAsync();
        Assert.Equal(12, devices[0].Leds.Count);
    }

    [Fact]
    public async Task Provider_reports_an_error_when_no_server_answers()
    {
        int port;
        // The probe server is disposed straight away, so its port is known to have nothing
        // listening. AutoStart is off, so the provider only tries to connect.
        using (var probe = new StubServer(0)) port = probe.Port;
        await using var provider = new OpenRgbProvider(new OpenRgbOptions { Port = port, AutoStart = false });
        Assert.Empty(await provider.DiscoverAsync());
        Assert.Equal(ProviderStatus.Error, provider.Status);
    }

    [Fact]
    public void Controller_data_parses_for_protocol_versions_0_and_4()
    {
        var keyboard = new StubServer(0).Controllers[1];
        var v0 = Protocol.ParseController(StubServer.Serialize(keyboard, 0), 0);
        var v4 = Protocol.ParseController(StubServer.Serialize(keyboard, 4), 4);
        // The version 0 layout carries no vendor, so it parses as empty. The version 4 layout does
        // carry one.
        Assert.Equal("", v0.Vendor);
        Assert.Equal("MyRGB", v4.Vendor);
        foreach (var data in new[] { v0, v4 })
        {
            Assert.Equal("Stub Keyboard", data.Name);
            Assert.Equal(["Direct", "Static"], data.Modes.Select(m => m.Name));
            var zone = Assert.Single(data.Zones);
            Assert.Equal((2u, 4u, false), (zone.MatrixHeight, zone.MatrixWidth, zone.Resizable));
            Assert.Equal(8, data.LedNames.Count);
        }
        // A size field that disagrees with the layout is refused.
        var bad = StubServer.Serialize(keyboard, 4);
        // Bytes written for version 4 and parsed as version 3 do not fit the layout, so parsing
        // throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Protocol.ParseController(bad, 3));
    }
}
