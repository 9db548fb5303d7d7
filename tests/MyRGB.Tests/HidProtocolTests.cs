/*
 * Checks the byte-level HID helpers with no hardware attached. HID++ calls run over a real kernel
 * socket pair with a scripted responder on the far end. The Razer, Bragi and keyboard-control
 * checks build or parse byte arrays directly and assert the values at fixed offsets. One test
 * reads USB interface numbers out of Linux sysfs paths. The socket pair comes from libc, so the
 * HID++ test needs a Unix-like system.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MyRGB.Battery;
using MyRGB.Hid;
using MyRGB.Providers.Corsair;

namespace MyRGB.Tests;

public class HidProtocolTests
{
    /// <summary>
    /// Imported from libc so the test can make a connected pair of kernel descriptors instead of a
    /// mock stream.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int socketpair(int domain, int type, int protocol, int[] fds);

    /// <summary>A connected pair of report streams: a sequenced-packet socket keeps report boundaries like hidraw.</summary>
    static (FileStream Host, FileStream Device) ReportPipe()
    {
        var fds = new int[2];
        // socketpair returns 0 on success and fills both slots of fds with the two connected ends.
        Assert.Equal(0, socketpair(1 /* AF_UNIX */, 5 /* SOCK_SEQPACKET */, 0, fds));
        // Passing true makes each SafeFileHandle own its descriptor, so disposing the stream
        // closes it.
        return (new PollingStream(new SafeFileHandle(fds[0], true)), new PollingStream(new SafeFileHandle(fds[1], true)));
    }

    [Fact]
    public async Task HidPP_matches_its_reply_skips_others_and_times_out_on_silence()
    {
        var (host, device) = ReportPipe();
        await using var _ = host;
        await using var __ = device;
        // The responder acts as the device. It reads one request, checks its first six bytes,
        // sends an unrelated short report that Call must skip, and then sends the long reply that
        // matches.
        var responder = Task.Run(async () =>
        {
            var request = new byte[20];
            Assert.Equal(20, await device.ReadAsync(request));
            Assert.Equal(new byte[] { 0x11, 0xFF, 0x00, 0x0B, 0x10, 0x04 }, request[..6]);
            await device.WriteAsync(new byte[] { 0x10, 0xFF, 0x8F, 0x00, 0x00, 0x00, 0x00 }); // a short HID++ 1.0 report
            var reply = new byte[20];
            reply[0] = 0x11; reply[1] = 0xFF; reply[2] = 0x00; reply[3] = 0x0B; reply[4] = 0x06;
            await device.WriteAsync(reply);
        });
        var hidpp = new HidPP(host);
        // The reply puts 6 at offset 4 of a 20-byte report. The 16-byte result with 6 first shows
        // that Call returns the report from offset 4 on (20 − 4 = 16).
        var r = await hidpp.Call(0, 0, [0x10, 0x04], CancellationToken.None);
        await responder;
        Assert.Equal(16, r!.Length);
        Assert.Equal(6, r[0]);

        // The responder has finished, so this call gets no answer. It must return null after a
        // wait that the test bounds to 700–3000 ms, not hang.
        var started = Environment.TickCount64;
        Assert.Null(await hidpp.Call(6, 1, [], CancellationToken.None));
        Assert.InRange(Environment.TickCount64 - started, 700, 3000);
        Assert.Equal(100, LogitechBatterySource.VoltageToPercent(4200));
        Assert.Equal(55, LogitechBatterySource.VoltageToPercent(3815));
    }

    [Fact]
    public void A_linux_device_path_gives_the_USB_interface_number_not_the_PCI_function()
    {
        // The expected numbers follow the digit after the dot in the "1-4:1.2" and "1-4.1:1.3"
        // segments. The PCI part "14.0" and the hub port "1-4.1" also contain dots and must not be
        // taken instead.
        Assert.Equal(2, HidDevices.InterfaceNumber("/sys/devices/pci0000:00/0000:00:14.0/usb1/1-4/1-4:1.2/0003:1B1C:1B2D.0005/hidraw/hidraw3"));
        Assert.Equal(3, HidDevices.InterfaceNumber("/sys/devices/pci0000:00/0000:00:14.0/usb1/1-4/1-4.1/1-4.1:1.3/0003:1B1C:1B2D.0006/hidraw/hidraw4"));
    }

    [Fact]
    public void Razer_reports_carry_their_checksum_and_replies_must_echo_the_command()
    {
        var report = RazerReport.Build(0x1F, 0x07, 0x80, 2);
        Assert.Equal(91, report.Length);
        Assert.Equal((0x1F, 2, 0x07, 0x80), (report[2], report[6], report[7], report[8]));
        // Byte 2 (0x1F) is left out of the checksum. Only bytes 6–8 count here: 0x07 ^ 0x80 ^ 0x02
        // = 0x85.
        Assert.Equal(0x07 ^ 0x80 ^ 2, report[89]);

        var reply = new byte[91];
        // Status byte 0x02 with an echoed command pair parses as the first flag set and the value
        // from byte 10. A command of 0x84 that differs gives all defaults, and status 0x05 sets
        // the second flag.
        reply[1] = 0x02; reply[7] = 0x07; reply[8] = 0x80; reply[10] = 200;
        Assert.Equal(new RazerReport.Reply(true, false, 200), RazerReport.Parse(reply, 0x07, 0x80));
        Assert.Equal(new RazerReport.Reply(false, false, 0), RazerReport.Parse(reply, 0x07, 0x84));
        reply[1] = 0x05;
        Assert.Equal(new RazerReport.Reply(false, true, 0), RazerReport.Parse(reply, 0x07, 0x80));
    }

    [Fact]
    public void Bragi_commands_encode_at_fixed_offsets_and_replies_match_target_and_command()
    {
        var open = Bragi.OpenSession(0x4D795247);
        // The 32-bit argument shows up most-significant byte first at offsets 6–9.
        Assert.Equal(new byte[] { 0, 0, 0x01, 0x00, 0x1B, 0x01, 0x4D, 0x79, 0x52, 0x47 }, open[..10]);
        var set = Bragi.Set(7, Bragi.PropertyMode, Bragi.ModeSoftware);
        Assert.Equal(new byte[] { 0x01, 7, 0x01, 0x03, 0, 2, 0, 0, 0 }, set[2..11]);
        var frame = new byte[Bragi.ReportLength];
        Bragi.WriteColors(frame, 7, Bragi.LightingHandle, new byte[411]);
        // 0x019D little-endian at offsets 6–7 is 413, two more than the 411 colour bytes passed.
        Assert.Equal(new byte[] { 0x06, 0x01, 0x9D, 0x01, 0, 0, 0x12, 0 }, frame[4..12]);

        var reply = new byte[Bragi.ReportLength];
        // A reply is recognised by the target at offset 3 and the command at offset 4, and both
        // must match.
        reply[3] = 7; reply[4] = Bragi.Write;
        Assert.True(Bragi.IsReplyTo(reply, 7, Bragi.Write));
        Assert.False(Bragi.IsReplyTo(reply, 8, Bragi.Write));
        Assert.False(Bragi.IsReplyTo(open, 0, Bragi.Session)); // our own request is not a reply
        Assert.Equal(0, Bragi.Status(reply));
    }

    [Fact]
    public void Keyboard_controls_parse_the_wheel_and_fire_keys_once_per_press()
    {
        // KeyState is carried across Parse calls. A key that is still held is remembered and does
        // not fire again.
        var keys = new KeyboardControls.KeyState();
        var wheel = new byte[22];
        // Bytes 7–10 form a little-endian int32. FD FF FF FF is −3, which comes back as −3 steps.
        wheel[4] = 0x05; wheel[5] = 0x60; wheel[7] = 0xFD; wheel[8] = wheel[9] = wheel[10] = 0xFF; // -3
        Assert.Equal([(KeyboardControls.Control.VolumeSteps, -3)], KeyboardControls.Parse(wheel, keys));
        wheel[7] = 100; wheel[8] = wheel[9] = wheel[10] = 0;
        // A raw value of 100 gives 20 steps, not 100.
        Assert.Equal([(KeyboardControls.Control.VolumeSteps, 20)], KeyboardControls.Parse(wheel, keys));

        var press = new byte[22];
        // One press report sets two key bits and the gate bit at offset 20, so both controls fire
        // in a single Parse.
        press[4] = 0x02; press[20] = 0x04; press[12] = 0x08; press[13] = 0x20;
        Assert.Equal([(KeyboardControls.Control.NextProfile, 0), (KeyboardControls.Control.DialMode, 0)],
            KeyboardControls.Parse(press, keys).Select(a => (a.Control, 0)));
        Assert.Empty(KeyboardControls.Parse(press, keys)); // still held
        press[20] = 0; // without the gate bit F-keys do nothing
        Assert.Empty(KeyboardControls.Parse(press, keys));
    }
}
