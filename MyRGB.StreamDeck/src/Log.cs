namespace MyRGB.StreamDeck;

/// <summary>
/// The plug-in has no console: each line goes, timestamped, to a log file beside the executable.
/// </summary>
static class Log
{
    private static readonly object Gate = new();
    public static string FilePath { get; } = Path.Combine(AppContext.BaseDirectory, "myrgb-streamdeck.log");

    public static void Write(string message)
    {
        lock (Gate)
        {
            try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}"); }
            catch (IOException) { }
        }
    }
}
