/*
 * Decides whether an input file should become a PDF and runs the first matching converter. An
 * extension passes only if it is in the configured allowed list, is absent from the process's
 * do-not-convert list loaded from the rule repository, and some registered IFileConverter accepts
 * it. TryConvertToPdfAsync applies that check and then converts. Each failure path, whether
 * skipped, unmatched or thrown, moves the input file to the error location through the file mover
 * and returns false.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DORBENO.DatabaseAccess.Interfaces.Importer;
using DORBENO.Importer.Abstractions.DTO;
using DORBENO.Importer.Abstractions.FileSystem;
using DORBENO.Importer.Abstractions.Interfaces;
using DORBENO.Importer.Worker.Validation;
using Serilog;
using Serilog.Context;

namespace DORBENO.Importer.Worker.Conversion;

public class FileConverterService : IFileConverterService
{
    private readonly IEnumerable<IFileConverter> _converters;
    private readonly IFileMover _fileMover;
    private readonly ILogger _logService;
    private readonly HashSet<string> _supportedExtensions;
    private readonly IProcessImportRuleRepository _ruleRepository;

    public FileConverterService(
        IEnumerable<IFileConverter> converters,
        IFileMover fileMover,
        IGeneralImportSettingsProvider settingsProvider,
        ILogger logService,
        IProcessImportRuleRepository ruleRepository)
    {
        _converters = converters;
        _fileMover = fileMover;
        _logService = logService;
        _ruleRepository = ruleRepository;

        // A missing AllowedExtensions setting becomes an empty list, so the validator still runs
        // and no extension will pass ShouldConvertAsync.
        var configExtensions = settingsProvider.Settings.AllowedExtensions ?? new List<string>();

        SupportedExtensionValidator.ValidateConfigExtensions(configExtensions);

        // Entries are trimmed and lowercased, so " XLSX " in config becomes "xlsx" and matches the
        // normalized extension used in ShouldConvertAsync.
        _supportedExtensions = configExtensions
            .Select(e => e.Trim().ToLowerInvariant())
            .ToHashSet();
    }

    public async Task<bool> ShouldConvertAsync(string extension, int processId)
    {
        if (string.IsNullOrWhiteSpace(extension)) return false;

        // ".PNG" and "png" both reduce to "png", so callers may pass the extension with or without
        // its dot.
        var normalizedExt = extension.TrimStart('.').ToLowerInvariant();

        // Check if file type is supported
        if (!_supportedExtensions.Contains(normalizedExt)) return false;

        // Load doNotConvert list from DB for this process
        ProcessImportRuleDto? rules = await _ruleRepository.GetProcessImportRuleAsync(processId);
        // A process with no rule excludes nothing. List.Contains is case-sensitive, so stored
        // entries match only when they are lowercase and have no dot.
        var doNotConvert = rules?.DoNotConvert ?? new List<string>();

        if (doNotConvert.Contains(normalizedExt)) return false;

        // Check if any converter can convert this extension
        return _converters.Any(c => c.CanConvert(normalizedExt));
    }

    public async Task<bool> TryConvertToPdfAsync(string inputPath, string outputPath, int processId, CancellationToken cancellationToken)
    {
        // For "scan.XLSX" Path.GetExtension gives ".XLSX", which becomes "xlsx"; a file without an
        // extension gives "", and ShouldConvertAsync rejects that.
        string extension = Path.GetExtension(inputPath).TrimStart('.').ToLowerInvariant();

        var isValidExtension = await ShouldConvertAsync(extension, processId);

        if (!isValidExtension)
        {
            _logService.Warning("Conversion skipped for {File} due to unsupported or excluded extension.", inputPath);
            _fileMover.MoveFilesToError(new List<string> { inputPath });
            return false;
        }

        // Takes the first converter in registration order that accepts the extension, so the order
        // of registration decides which one runs when several accept it.
        IFileConverter? converter = _converters.FirstOrDefault(c => c.CanConvert(extension));
        if (converter is null)
        {
            _logService.Warning("No converter found for extension: {Ext}.", extension);
            _fileMover.MoveFilesToError(new List<string> { inputPath });
            return false;
        }

        // Any exception thrown by the converter, including OperationCanceledException, is caught
        // here: it is logged with the method name pushed as LogContext, and the input is moved to
        // the error location.
        try
        {
            await converter.ConvertAsync(inputPath, outputPath, cancellationToken);
            _logService.Information("Successfully converted: {File}", inputPath);
            return true;
        }
        catch (Exception ex)
        {
            using (LogContext.PushProperty("LogContext", nameof(TryConvertToPdfAsync)))
            {
                _logService.Error(ex, "Error during conversion of file: {File}", inputPath);
            }
            _fileMover.MoveFilesToError(new List<string> { inputPath });
            return false;
        }
    }
}
