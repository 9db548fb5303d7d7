/*
 * Bundles a list of devices with a list of Rgb arrays into one record value.
 */
using MyRGB.Core.Devices;

namespace MyRGB.Core.Engine;

public sealed record FrameSnapshot(IReadOnlyList<IRgbDevice> Devices, IReadOnlyList<Rgb[]> Colors);
