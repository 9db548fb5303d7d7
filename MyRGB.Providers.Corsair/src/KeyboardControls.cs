using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using MyRGB.Core.Devices;
using MyRGB.Hid;

namespace MyRGB.Providers.Corsair;

/// <summary>
/// Reads the Vanguard PRO's controls interface - 1b1c:2b0e, interface 3 - for
/// the volume wheel, its mute button and the F1-F4 and F12 keys' second
/// functions, and turns each into its action.
/// </summary>
internal sealed class KeyboardControls : IAsyncDisposable
{
  public const string InterfacePath = "vid_1b1c&pid_2b0e&mi_03";

  private const ushort EventUsagePage = 0xFF42;
  private const ushort EventUsage = 0x0002;

  private const byte ScrollLock = 0x91;
  private const byte VolumeMute = 0xAD;
  private const byte VolumeDown = 0xAE;
  private const byte VolumeUp = 0xAF;

  private const uint KeyUp = 0x0002;
  // The media keys are extended keys; Scroll Lock isn't.
  private const uint ExtendedKey = 0x0001;

  [DllImport("user32.dll")]
  private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extraInfo);

  private readonly FileStream _stream;
  private readonly ILogger _log;
  private readonly Action<DeviceCommand> _command;
  private readonly Task _reader;
  private readonly CancellationTokenSource _cts = new();
  private readonly KeyState _keys = new();

  // Whether the wheel sets the brightness instead of the volume.
  private bool _dialBrightness;

  private KeyboardControls(FileStream stream, ILogger log, Action<DeviceCommand> command)
  {
    _stream = stream;
    _log = log;
    _command = command;

    // Reading starts as soon as the object exists, so every field the loop uses must be set before
    // this line.
    _reader = Task.Run(ReadLoopAsync);
  }

  /// <summary>
  /// Opens the keyboard's controls, or returns null when the interface
  /// isn't there.
  /// </summary>
  public static KeyboardControls? TryOpen(ILogger log, Action<DeviceCommand> command)
  {
    try
    {
      var info = HidDevices.Find(InterfacePath)
        .FirstOrDefault(i => i.UsagePage == EventUsagePage && i.Usage == EventUsage);

      // When the stream opens but construction then throws, it isn't disposed here; only
      // IOException is turned into null.
      return info == null ? null : new KeyboardControls(HidDevices.Open(info.Path), log, command);
    }
    catch (IOException e)
    {
      log.LogWarning(e, "Couldn't open the keyboard's controls");
      return null;
    }
  }

  /// <summary>
  /// Which controls a report presses, given the keys held before it.
  /// A key counts only when it goes from released to pressed.
  /// </summary>
  internal static List<(Control Control, int Steps)> Parse(ReadOnlySpan<byte> report, KeyState keys)
  {
    List<(Control, int)> actions = [];

    // Reports shorter than 22 bytes, or with a nonzero byte in 1 to 3, add nothing, so the result
    // is an empty list.
    if (report.Length >= 22 && report[1] == 0 && report[2] == 0 && report[3] == 0)
    {
      if (report[4] == 0x05 && report[5] == 0x60)
      {
        // The wheel's signed detent count, clamped.
        var detents = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(report[7..]), -20, 20);

        if (detents != 0)
        {
          actions.Add((Control.VolumeSteps, detents));
        }
      }
      else if (report[4] == 0x02)
      {
        // Byte 20's bit 0x04 gates F1-F4 and F12, so those keys act only while it is set; the mute
        // button doesn't depend on it.
        var dial = (report[20] & 0x04) != 0;

        // Each Edge call also stores the new state, so a key held across many reports fires once,
        // and releasing it, even by clearing the gate bit, rearms it.
        Edge(ref keys.Wheel, (report[21] & 0x02) != 0, Control.Mute, actions);

        Edge(ref keys.F1, dial && (report[12] & 0x04) != 0, Control.ScrollLock, actions);
        Edge(ref keys.F2, dial && (report[12] & 0x08) != 0, Control.NextProfile, actions);
        Edge(ref keys.F3, dial && (report[12] & 0x10) != 0, Control.BrightnessDown, actions);
        Edge(ref keys.F4, dial && (report[12] & 0x20) != 0, Control.BrightnessUp, actions);

        Edge(ref keys.F12, dial && (report[13] & 0x20) != 0, Control.DialMode, actions);
      }
    }

    return actions;
  }

  private async Task ReadLoopAsync()
  {
    // 65 bytes hold a 64-byte report plus the leading report id; Parse indexes from the id byte at
    // 0.
    var buf = new byte[65]; // a spare byte for the report id

    try
    {
      while (!_cts.IsCancellationRequested)
      {
        var n = await _stream.ReadAsync(buf.AsMemory(), _cts.Token);
        // A read of zero bytes ends the loop for good; nothing reopens the stream.
        if (n <= 0)
        {
          break;
        }

        foreach (var action in Parse(buf.AsSpan(0, n), _keys))
        {
          Perform(action.Control, action.Steps);
        }
      }
    }
    catch (OperationCanceledException)
    {
    }
    catch (Exception e) when (e is IOException or ObjectDisposedException)
    {
      // Errors after cancellation are the expected result of disposing the stream and are not
      // logged.
      if (!_cts.IsCancellationRequested)
      {
        _log.LogDebug(e, "Keyboard controls stopped");
      }
    }
  }

  /// <summary>
  /// Does what a control does. The volume wheel (a detent is a step of volume)
  /// and its mute button send the media keys, unless the wheel is set to the
  /// brightness; the rest go to the device as commands.
  /// </summary>
  private void Perform(Control control, int steps)
  {
    switch (control)
    {
      case Control.VolumeSteps when _dialBrightness:
        // One command per detent, so a wheel report of -3 sends three brightness-down commands.
        for (var i = 0; i < Math.Abs(steps); i++)
        {
          _command(steps > 0 ? DeviceCommand.BrightnessNudgeUp : DeviceCommand.BrightnessNudgeDown);
        }
        break;
      case Control.VolumeSteps:
        for (var i = 0; i < Math.Abs(steps); i++)
        {
          Tap(steps > 0 ? VolumeUp : VolumeDown);
        }
        break;

      case Control.Mute:
        Tap(VolumeMute);
        break;

      case Control.ScrollLock:
        Tap(ScrollLock);
        break;

      case Control.NextProfile:
        _command(DeviceCommand.NextPreset);
        break;

      case Control.BrightnessDown:
        _command(DeviceCommand.BrightnessDown);
        break;

      case Control.BrightnessUp:
        _command(DeviceCommand.BrightnessUp);
        break;

      case Control.DialMode:
        // Switches the wheel between volume and brightness.
        _dialBrightness = !_dialBrightness;
        _command(_dialBrightness ? DeviceCommand.DialControlsBrightness : DeviceCommand.DialControlsVolume);
        break;
    }
  }

  private static void Tap(byte key)
  {
    // Media keys need the extended-key flag; Scroll Lock is sent without it. Each tap is a press
    // then a release.
    // Key injection is a Windows call; elsewhere the press is dropped so the controls loop lives on.
    if (!OperatingSystem.IsWindows()) return;
    uint down = key == ScrollLock ? 0 : ExtendedKey;
    keybd_event(key, 0, down, 0);
    keybd_event(key, 0, down | KeyUp, 0);
  }

  public async ValueTask DisposeAsync()
  {
    // Cancel first so the loop treats the errors from the closing stream as a stop, then wait for
    // it before freeing the token source it still reads.
    _cts.Cancel();

    await _stream.DisposeAsync();

    // The reader's own failures are swallowed so disposal always completes.
    try { await _reader; } catch { }

    _cts.Dispose();
  }

  // Adds the control when its key goes from released to pressed.
  private static void Edge(ref bool was, bool now, Control control, List<(Control, int)> c)
  {
    // Edge actions carry 0 steps; only VolumeSteps uses the count.
    if (now && !was)
    {
      c.Add((control, 0));
    }
    was = now;
  }

  internal enum Control
  {
    None,
    VolumeSteps, // The wheel's detents: their signed count.
    Mute,        // The wheel's own button: same as the media mute key.
    ScrollLock,  // F1
    NextProfile, // F2
    BrightnessDown,
    BrightnessUp,
    DialMode,    // F12's key: switches between brightness and volume control.
  }

  internal sealed class KeyState
  {
    public bool Wheel, F1, F2, F3, F4, F12;
  }
}
