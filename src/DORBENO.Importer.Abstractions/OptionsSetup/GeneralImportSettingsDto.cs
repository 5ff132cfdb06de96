/*
 * Holds the GeneralImportSettings configuration section, bound once at startup; strings default to
 * empty, numbers to zero and the extension list to empty.
 */
namespace DORBENO.Importer.Abstractions.OptionsSetup;

public class GeneralImportSettingsDto
{
    public string ImportDirs { get; set; } = string.Empty;
    public string CopyLocation { get; set; } = string.Empty;
    public string CopyErrorLocation { get; set; } = string.Empty;
    public int CopyLife { get; set; }
    public int CpuUsageInPercent { get; set; }
    public int MaxPdfSizeMB { get; set; }
    public int PauseTimeMinutes { get; set; }
    public List<string> AllowedExtensions { get; set; } = new();
}
