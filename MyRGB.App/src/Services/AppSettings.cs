using System.Text.Json;
using System.Text.Json.Serialization;
using MyRGB.Core.Devices;
using MyRGB.Core.Layout;
using MyRGB.Core.Presets;
using MyRGB.Core.Sensors;
using MyRGB.Providers.OpenRgb;

namespace MyRGB.App.Services;

/// <summary>Everything the app remembers between runs, saved as one JSON file.</summary>
public sealed class AppSettings
{
    public bool Enabled { get; set; } = true;
    public double Brightness { get; set; } = 1.0;
    public bool Paused { get; set; }
    public int Fps { get; set; } = 30;
    public string? ActivePresetId { get; set; }
    public List<Preset> UserPresets { get; set; } = [];
    public List<string> ExcludedDevices { get; set; } = [];
    public List<DevicePlacement> Layout { get; set; } = [];
    public List<ZoneSize> ZoneSizes { get; set; } = [];
    public List<FanSetting> Fans { get; set; } = [];
    public List<SavedCurve> SavedCurves { get; set; } = [];

    public bool StartMinimized { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool HideHomeGuide { get; set; }
    public bool HasSeenWelcome { get; set; }
    public bool SyncPresets { get; set; } = true;
    public bool CoolingGrid { get; set; }
    public OpenRgbOptions OpenRgb { get; set; } = new();

    public DateOnly? LastUsedDay { get; set; }
    public int DaysUsed { get; set; }
    public DateTime? SupportAskedAt { get; set; }
    public bool SupportAskOff { get; set; }
}

/// <summary>Reads and writes <see cref="AppSettings"/> as settings.json in the data directory.</summary>
public sealed class SettingsStore(string dataDirectory)
{
    /// <summary>
    /// SpecialFolderOption.Create makes the per-user application data folder if it is missing; the
    /// MyRGB folder inside it is created by Save.
    /// </summary>
    public static string DefaultDataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MyRGB");

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; enums are saved by
    /// name, so reordering an enum keeps old files readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string FilePath { get; } = Path.Combine(dataDirectory, "settings.json");

    /// <summary>Defaults when the file is missing or unreadable.</summary>
    public AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserialises to null, which also falls back to
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing file (FileNotFoundException is an IOException), bad JSON or a denied read
            // all give defaults; the bad file stays until the next Save replaces it.
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes through a temporary file, so a crash mid-write keeps the previous settings. The caller
    /// serialises saves.
    /// </summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        // The old file is replaced only after the whole new text is on disk; a .tmp left by an
        // earlier crash is overwritten by the next write.
        File.Move(temp, FilePath, overwrite: true);
    }
}
