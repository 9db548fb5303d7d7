using System.Runtime.InteropServices;

namespace MyRGB.Core.Engine;

/// <summary>Raises the system timer resolution while running for smoother frame pacing, and restores it on dispose.</summary>
/// <remarks>Windows only; no-op elsewhere. Affects the whole process briefly, so scope it to an animation run.</remarks>
internal static class HighResolutionTimer
{
    public static IDisposable Begin() =>
        OperatingSystem.IsWindows() ? new Scope(timeBeginPeriod(1) == 0) : new Scope(false);

    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);

    private sealed class Scope(bool active) : IDisposable
    {
        public void Dispose()
        {
            if (active)
            {
                timeEndPeriod(1);
            }
        }
    }
}
