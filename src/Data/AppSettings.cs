/*
 * Holds user preferences and stores them as indented JSON under the local application data folder.
 * Load falls back to the property defaults when the file is missing, unreadable or invalid, and
 * Save swallows every exception, so neither call throws.
 */
using System.Text.Json;

namespace SolvaLin.Data;

/// <summary>Small JSON settings file in %LocalAppData%\SolvaLin.</summary>
public sealed class AppSettings
{
    public bool SingleView { get; set; }

    public List<string> LastCheckedY { get; set; } = new();
    public bool LockYAxis { get; set; } = true;
    public bool HoverSelectsRow { get; set; } = true;
    public string Table3DRpmColumn { get; set; } = "";
    public string Table3DLoadColumn { get; set; } = "";
    public string Table3DValueColumn { get; set; } = "";
    public int Table3DRpmStep { get; set; } = 500;
    public int Table3DLoadRows { get; set; } = 20;
    public string Table3DAggregate { get; set; } = "Max";
    public double SplitRatio { get; set; } = 0.65;

    /// <summary>
    /// Names are written in camel case and matched without regard to case on reading, so keys that
    /// differ only in letter case still load.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvaLin",
        "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which the ?? turns into
            // defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Opts) ?? new AppSettings();
        }
        catch { /* start fresh with defaults */ }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create missing folders, so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Opts));
        }
        catch { /* settings are best-effort */ }
    }
}
