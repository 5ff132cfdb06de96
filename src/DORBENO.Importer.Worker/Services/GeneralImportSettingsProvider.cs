/*
 * Holds general import settings as one replaceable value, null until Set stores it, so Set must
 * run before anything reads Settings.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using DORBENO.Importer.Abstractions.OptionsSetup;

namespace DORBENO.Importer.Worker.Services;
 

public class GeneralImportSettingsProvider : IGeneralImportSettingsProvider
{
    public GeneralImportSettingsDto Settings { get; private set; } = null!;

    public void Set(GeneralImportSettingsDto settings) => Settings = settings;
}
