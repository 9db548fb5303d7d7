namespace MyRGB.Core.Devices;

/// <summary>What kind of hardware a device is.</summary>
public enum DeviceType
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered or added.
    /// </summary>
    Unknown = 0,
    Motherboard = 1,
    Memory = 2,
    Gpu = 3,
    Cooler = 4,
    LedStrip = 5,
    Keyboard = 6,
    Mouse = 7,
    Mousemat = 8,
    Headset = 9,
    HeadsetStand = 10,
    Gamepad = 11,
    Light = 12,
    Speaker = 13,
    Case = 14,
    Microphone = 15,
    Accessory = 16,
    Keypad = 17,
    Monitor = 18,

    // Kinds the device list orders, though no provider reports them.
    Headphones = 19, DramModule = 20, Chipset = 21, Storage = 22, Temperature = 23, System = 24, MassStorage = 25,
}
