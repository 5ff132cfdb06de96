using DORBENO.Importer.Abstractions.OptionsSetup;

namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IGeneralImportSettingsProvider
{
    /// <summary>
    /// WorkItemProcessor reads ImportDirs and CopyLocation from these once, in its constructor.
    /// </summary>
    GeneralImportSettingsDto Settings { get; }
}
