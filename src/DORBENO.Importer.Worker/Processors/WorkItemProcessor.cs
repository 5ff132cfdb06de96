/*
 * Imports dropped files into work items. ProcessingFolderFiles first loads the valid document and
 * folder field definitions into shared dictionaries and reads the process folder's own XML. It
 * then turns each PDF+XML pair at the folder's top level into a single-document work item, and
 * hands each subfolder to ProcessWorkItemSubfolder, which builds one multi-document work item per
 * subfolder. Both paths share the same steps: optional conversion of other formats to PDF,
 * grouping by base name, process lookup from XML or folder position, field mapping against the
 * loaded definitions, and moving inputs to error or processed locations. Field mapping relies on
 * ProcessingFolderFiles having loaded the definitions first.
 */
using DORBENO.Core.DTO;
using DORBENO.Core.Enums;
using DORBENO.Core.Models.Request;
using DORBENO.Importer.Abstractions.DTO;
using DORBENO.Importer.Abstractions.Enums;
using DORBENO.Importer.Abstractions.FileSystem;
using DORBENO.Importer.Abstractions.Interfaces;
using DORBENO.Importer.Abstractions.Services;
using DORBENO.Importer.Worker.Validators;


using Serilog;
using Serilog.Context;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DORBENO.Importer.Worker.Processors
{
    /// <summary>
    /// Handles grouping, validating, and processing work items within a folder.
    /// </summary>
    /// <param name="logger">The logger instance for logging information.</param>
    /// <param name="xmlParser">The service for parsing XML files.</param>
    /// <param name="workItemService">The service for creating work items.</param>
    /// <param name="folderMover">The service for moving folders.</param>
    /// <param name="fileMover">The service for moving files.</param>
    /// <param name="settingsProvider">The provider for import settings.</param>
    /// <param name="documentValidator">The validator for PDF documents.</param>
    /// <param name="xmlValidator">The validator for XML files.</param>
    /// <param name="documentFieldService">The service for document fields.</param>
    /// <param name="folderFieldService">The service for folder fields.</param>
    /// <param name="documentCabinetService">The service for document cabinets.</param>
    /// <param name="processService">The service for process definitions.</param>
    /// <param name="fileConverterService">The service for file conversion.</param>
    /// <param name="pdfGenerator">The generator for creating PDF pages.</param>
    public class WorkItemProcessor : IWorkItemProcessor
    {
        ILogger _logger;
        IDocumentCabinetService _documentCabinetService;
        private readonly IXmlParser _xmlParser;
        private readonly IWorkItemService _workItemService;
        private readonly IFolderMover _folderMover;
        private readonly IFileMover _fileMover;
        private readonly IDocumentValidator _documentValidator;
        private readonly IXmlValidator _xmlValidator;
        private readonly IDocumentFieldService _documentFieldService;
        private readonly IFolderFieldService _folderFieldService;
        private readonly IProcessService _processService;
        private readonly IFileConverterService _fileConverterService;
        /// <summary>
        /// Renders the collected (file name, error) pairs into the content of the error report
        /// document attached to subfolder work items.
        /// </summary>
        private readonly IPdfPageGenerator<List<(string FileName, string Error)>> _pdfGenerator;

        /// <summary>
        /// Document field definitions keyed by cabinet id, and folder field definitions keyed by
        /// process id. Both are reloaded at the start of every ProcessingFolderFiles call and read
        /// by BuildDocumentDataAsync and GetMappedFolderFields, which treat a null dictionary as
        /// having no known fields.
        /// </summary>
        private Dictionary<int, List<DocumentFieldDto>> _documentFields;
        private Dictionary<int, List<FolderFieldDto>> _folderFields;

        /// <summary>
        /// _importDir is the root that GetProcess takes relative paths from; _backupLocation is
        /// where processed files and folders are moved.
        /// </summary>
        private readonly string _importDir;
        private readonly string _backupLocation;
        /// <summary>
        /// Built from the enum names, lowercased, with a leading dot, so SupportedExtension.XML
        /// gives ".xml"; the comparisons against these values ignore case.
        /// </summary>
        private readonly string xmlExt = $".{SupportedExtension.XML.ToString().ToLowerInvariant()}";
        private readonly string pdfExt = $".{SupportedExtension.PDF.ToString().ToLowerInvariant()}";
        /// <summary>
        /// done.txt marks a subfolder as ready. A generated PDF is flagged by a sibling file named
        /// after it plus .marker, e.g. scan.pdf.marker, which is how DeleteConvertedArtifacts tells
        /// it apart from an original PDF.
        /// </summary>
        private const string done = "done.txt";
        private const string marker = ".marker";
        private const string errorFileReportName = "ErrorReport.pdf";

        public WorkItemProcessor(
            ILogger logger,
            IXmlParser xmlParser,
            IWorkItemService workItemService,
            IFolderMover folderMover,
            IFileMover fileMover,
            IGeneralImportSettingsProvider settingsProvider,
            IDocumentValidator documentValidator,
            IXmlValidator xmlValidator,
            IDocumentFieldService documentFieldService,
            IFolderFieldService folderFieldService,
            IDocumentCabinetService documentCabinetService,
            IProcessService processService,
            IFileConverterService fileConverterService,
            IPdfPageGenerator<List<(string FileName, string Error)>> pdfGenerator)
        {
            _logger = logger;
            _documentCabinetService = documentCabinetService;
            _xmlParser = xmlParser;

            _workItemService = workItemService;
            _folderMover = folderMover;
            _fileMover = fileMover;
            _documentValidator = documentValidator;
            _xmlValidator = xmlValidator;
            _documentFieldService = documentFieldService;
            _folderFieldService = folderFieldService;

            _processService = processService;
            _fileConverterService = fileConverterService;
            _pdfGenerator = pdfGenerator;

            // Settings are read once here, so both paths stay fixed for the lifetime of this
            // instance.
            _importDir = settingsProvider.Settings.ImportDirs;
            _backupLocation = settingsProvider.Settings.CopyLocation;
        }

        public async Task ProcessingFolderFiles(
            string processFolderPath,
            List<ProcessDto> processInfo,
            CancellationToken stoppingToken)
        {
            // Refreshed on every call; every field mapping below depends on these two assignments
            // having run first.
            _documentFields = await _documentFieldService.GetValidDocumentFieldsAsync();
            _folderFields = await _folderFieldService.GetValidFolderFieldsAsync();

            // The folder's own name serves both as the process name for lookup and as the base
            // name of the process-level XML, e.g. folder Invoices gives Invoices.xml.
            var processOrWorkItemName = Path.GetFileName(processFolderPath);

            var processXmlPath = Path.Combine(processFolderPath, processOrWorkItemName + xmlExt);
            // Starts empty, so without a process XML the work item data layering below begins from
            // nothing.
            var processXmlData = new Dictionary<string, Dictionary<string, string>>();

            if (File.Exists(processXmlPath))
            {
                _logger.Information("Found process XML file: {ProcessXmlPath}", processXmlPath);
                processXmlData = _xmlParser.ParseAndUpdateXml(processXmlPath, processXmlData);
            }

            // A PDF carrying the folder's own name is not allowed; it is moved to error before
            // grouping, so it never reaches the groups below.
            var forbiddenPath = Path.Combine(processFolderPath, processOrWorkItemName + pdfExt);
            if (File.Exists(forbiddenPath))
            {
                using (LogContext.PushProperty("LogContext", nameof(ProcessingFolderFiles)))
                {
                    _logger.Error("Found forbidden file with the same name as a process is: {ForbidenProcessName}", forbiddenPath);
                }
                _fileMover.MoveFilesToError(new List<string> { forbiddenPath });
            }

            // A null result passes process id 0 to grouping, and conversion decisions are then
            // made for that id.
            var process = await _processService.GetProcessByNameAndVersionAsync(processOrWorkItemName);
            // Groups only top-level files and requires both an XML and a PDF per base name; each
            // such pair becomes its own work item in CreateWorkItemAsync.
            var groupFiles = await GroupFilesAsync(processFolderPath, process?.ProcessID ?? 0, stoppingToken, processXmlData);

            if (groupFiles.Any())
            {
                using (LogContext.PushProperty("LogContext", nameof(ProcessingFolderFiles)))
                {
                    _logger.Information("Found {Count} groups of files in folder {ProcessFolderPath}", groupFiles.Count, processFolderPath);
                }
                await CreateWorkItemAsync(groupFiles, processXmlData, processFolderPath, stoppingToken);
            }
            else
            {
                using (LogContext.PushProperty("LogContext", nameof(ProcessingFolderFiles)))
                {
                    _logger.Information("No groups of files found in folder {ProcessFolderPath}", processFolderPath);
                }
            }

            // Subfolders are visited only when the caller passed process information. They are
            // processed one after another, with cancellation checked before each one.
            if (processInfo is not null)
            {
                foreach (var workItemFolder in Directory.GetDirectories(processFolderPath))
                {
                    stoppingToken.ThrowIfCancellationRequested();
                    _logger.Information("Processing work item folder: {WorkItemFolder}", workItemFolder);
                    await ProcessWorkItemSubfolder(workItemFolder, processXmlData, stoppingToken);
                }
            }
        }
        /// <summary>
        /// Turns one subfolder into a single work item, then moves the whole folder: to the backup
        /// location on success, to the error area on any exception. A folder without done.txt is
        /// logged and left in place untouched.
        /// </summary>
        public async Task ProcessWorkItemSubfolder(
            string workItemFolder,
            Dictionary<string, Dictionary<string, string>> processXmlData,
            CancellationToken stoppingToken)
        {
            var donePath = Path.Combine(workItemFolder, done);
            if (!File.Exists(donePath))
            {
                using (LogContext.PushProperty("LogContext", nameof(ProcessWorkItemSubfolder)))
                {
                    _logger.Warning("Missing Done.txt in work item folder: {WorkItemFolder}", workItemFolder);
                }
                return;
            }

            // The subfolder's own XML, named after the folder, is layered over the process-level
            // data; without it the process data is used as is.
            var xmlPath = Path.Combine(workItemFolder, Path.GetFileName(workItemFolder) + xmlExt);
            var xmlData = processXmlData;
            if (File.Exists(xmlPath))
            {
                _logger.Information("Found workitem XML file: {ProcessXmlPath}", xmlPath);
                xmlData = _xmlParser.ParseAndUpdateXml(xmlPath, processXmlData);

            }

            // Grouping inside this call deletes done.txt, so a folder that fails after grouping
            // has run reaches the error area without it.
            try
            {
                await CreateWorkItemSubfoldersAsync(stoppingToken, xmlData, workItemFolder);
            }
            catch (InvalidDataException ex)
            {
                // InvalidDataException comes from ProcessDocumentsAsync when files were grouped
                // but none produced a document. It is logged as a warning, while any other
                // exception is logged as an error; both paths delete generated PDFs and move the
                // folder to error.
                using (LogContext.PushProperty("LogContext", nameof(ProcessWorkItemSubfolder)))
                {
                    _logger.Warning(ex, "Failed to process work item folder: {WorkItemFolder}", workItemFolder);
                }
                if (Directory.Exists(workItemFolder))
                {
                    // Generated PDFs are deleted before the move, so only the files originally
                    // dropped in travel to the error area.
                    DeleteConvertedArtifacts(Directory.GetFiles(workItemFolder, "*", SearchOption.AllDirectories).ToList());
                    _folderMover.MoveInvalidFolderToError(workItemFolder);
                }
                return;
            }
            catch (Exception ex)
            {           
                using (LogContext.PushProperty("LogContext", nameof(ProcessWorkItemSubfolder)))
                {
                    _logger.Error(ex, "Failed to process work item folder: {WorkItemFolder}", workItemFolder);
                }

                var filesForError = Directory.GetFiles(workItemFolder, "*", SearchOption.AllDirectories).ToList();
                DeleteConvertedArtifacts(filesForError);
                _folderMover.MoveInvalidFolderToError(workItemFolder);
                return;
            }

            // Success path: the file list is read again, generated PDFs are removed, and the
            // folder goes to the backup location.
            var allWorkInputFiles = Directory.GetFiles(workItemFolder, "*", SearchOption.AllDirectories).ToList();
            DeleteConvertedArtifacts(allWorkInputFiles);
            _folderMover.MoveProcessedFolder(workItemFolder, _backupLocation);
        }
        /// <summary>
        /// Filters and groups files in a work item folder according to defined business rules.
        /// </summary>
        /// <param name="workItemFolder">Absolute path to the folder.</param>
        /// <param name="processID">The process ID to use for conversion decisions.</param>
        /// <param name="cancellationToken">Cancellation token to allow for cancellation of the operation.</param>
        /// <param name="xmlData">Optional parsed XML data, if available.</param>
        /// <param name="requireXmlAndPdf">Whether final groups require both a matching XML and PDF files.</param>
        /// <param name="filesToExclude">Optional set of files to exclude from grouping.</param>
        /// <returns>A dictionary of grouped file sets keyed by base name.</returns>
        private async Task<Dictionary<string, List<string>>> GroupFilesAsync(
            string workItemFolder,
            int processID,
            CancellationToken cancellationToken,
            Dictionary<string, Dictionary<string, string>> xmlData,
            bool requireXmlAndPdf = true,
            List<string> filesToExclude = null)
        {
            // The order of steps matters. Candidate files are listed first, then eligible non-PDF
            // files are converted so their PDFs exist on disk, and only then is the directory
            // re-read and grouped, so generated PDFs join their groups.
            var processOrWorkItemName = Path.GetFileName(workItemFolder);

            var initialFiles = FilterInitialFiles(workItemFolder, processOrWorkItemName, filesToExclude);
            await ConvertEligibleFilesAsync(initialFiles, processID, processOrWorkItemName, cancellationToken, xmlData);
            var groupedFiles = GetGroupedFiles(workItemFolder, processOrWorkItemName, filesToExclude, requireXmlAndPdf);

            // Only the subfolder path passes requireXmlAndPdf as false, so done.txt is removed
            // here for subfolders and never for the process folder root.
            if (!requireXmlAndPdf)
            {
                CleanupDoneFile(workItemFolder);
            }

            return groupedFiles;
        }
        /// <summary>
        /// Creates work items for each group of files in the specified work item folder.
        /// </summary>
        /// <param name="groupFiles">A dictionary of grouped files keyed by group name.</param>
        /// <param name="workItemXmlData">The XML data associated with the work item.</param>
        /// <param name="workItemFolder">The path to the work item folder.</param>
        /// <param name="stoppingToken">A token to signal cancellation of the operation.</param>
        private async Task CreateWorkItemAsync(Dictionary<string, List<string>> groupFiles, Dictionary<string, Dictionary<string, string>> workItemXmlData, string workItemFolder, CancellationToken stoppingToken)
        {
            // Each group is handled on its own: a failure at any step moves that group's files to
            // error and the loop goes on with the next group. Groups come from GetGroupedFiles
            // with pairs required, so each holds at least one PDF and one XML.
            foreach (var group in groupFiles)
            {
                stoppingToken.ThrowIfCancellationRequested();

                var groupName = group.Key;
                var files = group.Value;

                using (LogContext.PushProperty("LogContext", nameof(CreateWorkItemAsync)))
                {
                    _logger.Information("Creating work item for group {GroupName} in folder {WorkItemFolder}", groupName, workItemFolder);
                }

                // FindFiles takes the first path ending in .pdf and the first ending in .xml; with
                // one pair per base name, that is the pair itself.
                var (pdfFilePath, xmlFilePath) = FindFiles(files);

                // When ValidateFiles returns false it has already moved the files to error.
                if (!ValidateFiles(pdfFilePath, xmlFilePath, groupName, workItemFolder, files))
                {
                    continue;
                }

                _logger.Information("Validation of the group {GroupName} in folder {WorkItemFolder} was successfull", groupName, workItemFolder);

                // An unreadable PDF yields an empty string here rather than stopping the group.
                var documentFileContent = ConvertFileToBase64(pdfFilePath);
                // When no process matches, BuildWorkItemRequest returns a bare request whose
                // ProcessId is 0, which the check below catches.
                var workItemRequest = await BuildWorkItemRequest(groupName, documentFileContent, pdfFilePath, xmlFilePath, workItemXmlData);   

                if (workItemRequest.ProcessId == 0)
                {
                    _logger.Error("ProcessId is zero for group {GroupName} in folder {WorkItemFolder}", groupName, workItemFolder);
                    DeleteConvertedArtifacts(files);

                    MoveFilesToError(files);
                    continue;
                }

                // The five-argument overload is used here; both paths are set because the group
                // was a pair.
                var isSuccess = await TryCreateWorkItem(workItemRequest, groupName, workItemFolder, pdfFilePath, xmlFilePath);

                if (!isSuccess)
                {                  
                    _logger.Warning("Moving files {count} to error folder", files.Count);
                    // Generated PDFs are deleted before either move, so only original files end up
                    // in error or processed.
                    DeleteConvertedArtifacts(files);
                    MoveFilesToError(files);
                }
                else
                {
                    _logger.Information("Moving files {count} to processed folder", files.Count);
                    DeleteConvertedArtifacts(files);
                    MoveFilesToProcessed(files);
                }
            };
        }
        /// <summary>
        /// Processes each work item subfolder by reading its XML data, converting files, and creating work items.
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <param name="workItemXmlData"></param>
        /// <param name="workItemFolder"></param>
        private async Task CreateWorkItemSubfoldersAsync(CancellationToken stoppingToken,
            Dictionary<string, Dictionary<string,string>> workItemXmlData,
            string workItemFolder)
        {
            // GetProcess receives the folder path, so without a PROCESS_NAME the process comes
            // from the first folder below the import root, e.g. <import>\Invoices\WI1 gives
            // Invoices.
            var selectedProcess = await GetProcess(workItemXmlData, workItemFolder);
            
            // An empty ProcessName marks the empty ProcessDto that GetProcess returns when nothing
            // matches. The exception sends the folder to error through the general catch in
            // ProcessWorkItemSubfolder.
            if(string.IsNullOrEmpty(selectedProcess.ProcessName))
            {
                throw new InvalidOperationException($"No valid process found for group {workItemFolder}");
            } 

            // The work item takes the folder's name, and its folder fields come from the FOLDER
            // section mapped for the selected process.
            var workItemRequest = new CreateWorkItemRequest
            {
                WorkItemName = Path.GetFileName(workItemFolder),
                ProcessId = selectedProcess.ProcessID,
                FolderFields = GetMappedFolderFields(workItemXmlData, selectedProcess.ProcessID).ToArray(),
            };

            // May throw InvalidDataException when no group produced a document; it propagates
            // unchanged to ProcessWorkItemSubfolder.
            var documents = await ProcessDocumentsAsync(stoppingToken, workItemXmlData, workItemFolder, selectedProcess);

            workItemRequest.Documents = documents.ToArray();
            // Folder fields are mapped a second time, with the same arguments, only when the first
            // mapping found none.
            workItemRequest.FolderFields = workItemRequest.FolderFields.Any() 
                ? workItemRequest.FolderFields 
                : GetMappedFolderFields(workItemXmlData, selectedProcess.ProcessID).ToArray();

            // Three arguments select the overload without the path check. A false result is turned
            // into an exception so the folder is moved to error.
            if (!await TryCreateWorkItem(workItemRequest, workItemRequest.WorkItemName, workItemFolder))
            {
                throw new InvalidOperationException($"Failed to create work item for group {workItemFolder}");
            }
        }
        /// <summary>
        /// Converts a file to a Base64 string representation.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private string ConvertFileToBase64(string filePath) 
        {
            // Reads the whole file into memory. Base64 output is four characters per three bytes,
            // rounded up, e.g. a 3,000-byte PDF gives 4,000 characters. A missing file and a read
            // error both return an empty string, which callers pass on as document content.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                _logger.Error($"Cannot convert file to Base64. File {filePath} is null or doesn't exist.");
                return string.Empty;
            }
                
            try
            {
                var fileBytes = File.ReadAllBytes(filePath);
                return Convert.ToBase64String(fileBytes);
            }
            catch (Exception ex)
            {
                using (LogContext.PushProperty("LogContext", nameof(ConvertFileToBase64)))
                {
                    _logger.Error(ex, "Failed to read file: {FilePath}", filePath);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Finds PDF and XML files from a list of group files.
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        private (string pdfFilePath, string xmlFilePath) FindFiles(List<string> files)
        {
            // files must not be null; an empty list gives (null, null), the same as finding no
            // match.
            if (files.Count == 0)
                return (null, null);

            // The suffix match ignores case, so SCAN.PDF also counts as a PDF.
            var pdfFilePath = files.FirstOrDefault(f => f.EndsWith(pdfExt, StringComparison.OrdinalIgnoreCase));
            var xmlFilePath = files.FirstOrDefault(f => f.EndsWith(xmlExt, StringComparison.OrdinalIgnoreCase));

            return (pdfFilePath, xmlFilePath);
        }
        /// <summary>
        /// Validates the PDF and XML files in a work item folder.
        /// </summary>
        /// <param name="pdfFilePath"></param>
        /// <param name="xmlFilePath"></param>
        /// <param name="groupName"></param>
        /// <param name="workItemFolder"></param>
        /// <param name="files"></param>
        /// <returns></returns>
        private bool ValidateFiles(string pdfFilePath, string xmlFilePath, string groupName, string workItemFolder, List<string> files)
        {
            // Checks run in this order: PDF present, PDF valid, XML valid at Required level. The
            // first failure moves the whole group to error and returns false, so the caller only
            // needs to skip the group. No converted-artifact cleanup runs before this move, unlike
            // the later failure paths in CreateWorkItemAsync.
            using (LogContext.PushProperty("LogContext", nameof(ValidateFiles)))
            {
                if (pdfFilePath is null)
                {
                    _logger.Warning("No PDF file found for group {GroupName} in folder {WorkItemFolder}", groupName, workItemFolder);
                    MoveFilesToError(files);
                    return false;
                }

                if (!_documentValidator.ValidatePdf(pdfFilePath))
                {
                    _logger.Warning("PDF file {PdfFilePath} is invalid.", pdfFilePath);
                    MoveFilesToError(files);
                    return false;
                }

                if (!_xmlValidator.ValidateXml(xmlFilePath, XmlValidationLevel.Required.ToString()))
                {
                    _logger.Warning("XML file {XmlFilePath} is invalid or missing required elements.", xmlFilePath);
                    MoveFilesToError(files);
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Validates the PDF and XML files for work item creation.
        /// </summary>
        /// <param name="pdfFilePath"></param>
        /// <param name="xmlFilePath"></param>
        /// <returns></returns>
        private (string fileName, string error) ValidateFilesForWorkitem(string pdfFilePath, string? xmlFilePath)
        {

            (string fileName, string error) result = (null, null);
            // Uses the same order of checks as ValidateFiles, but with the Strict XML level and no
            // file moves. It reports the offending file and a short reason instead, and returns
            // (null, null) when every check passes.
            using (LogContext.PushProperty("LogContext", nameof(ValidateFilesForWorkitem)))
            {
                _logger.Information("Validate files - {PDFFile} and {XMLFile}", pdfFilePath, xmlFilePath);
                if (pdfFilePath is null)
                {
                    result.fileName = pdfFilePath;
                    result.error = "No PDF file found";
                    return result;
                }

                if (!_documentValidator.ValidatePdf(pdfFilePath))
                {
                    result.fileName = pdfFilePath;
                    result.error = "Invalid PDF";
                    return result;
                }

                if (!_xmlValidator.ValidateXml(xmlFilePath, XmlValidationLevel.Strict.ToString()))
                {
                    result.fileName = xmlFilePath;
                    result.error = "Invalid XML";
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Moves the specified files to the error folder.
        /// </summary>
        /// <param name="files"></param>
        private void MoveFilesToError(List<string> files)
        {
            // The whole list goes to the mover in one call. Any exception is logged and not
            // rethrown, so the caller's loop carries on; the log records the file count, not the
            // paths.
            try
            {
                using (LogContext.PushProperty("LogContext", nameof(MoveFilesToError)))
                {
                    _logger.Warning("Moving files {FilePath} to error folder", files.Count);
                }
                _fileMover.MoveFilesToError(files);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to move files {FilePath} to error folder", files.Count);
            }
        }
        /// <summary>
        /// Moves the specified files to the processed folder.
        /// </summary>
        /// <param name="files"></param>
        private void MoveFilesToProcessed(List<string> files)
        {
            // Each file is moved separately, so one failure does not stop the rest; every file
            // goes to the backup location.
            foreach (var file in files)
            {
                try
                {
                    using (LogContext.PushProperty("LogContext", nameof(MoveFilesToProcessed)))
                    {
                        _logger.Information("Moving file {FilePath} to processed folder", file);
                    }
                    _fileMover.MoveFileToProcessed(file, _backupLocation);
                }
                catch (Exception ex)
                {
                    using (LogContext.PushProperty("LogContext", nameof(MoveFilesToProcessed)))
                    {
                        _logger.Error(ex, "Failed to move file {FilePath} to processed folder", file);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a workitem request from a list of files and XML data.
        /// </summary>
        /// <param name="groupName">The name of the file group.</param>
        /// <param name="documentFileContent">The Base64 content of the main PDF file.</param>
        /// <param name="pdfFilePath">Path to the main PDF file.</param>
        /// <param name="xmlFilePath">Path to the associated XML file.</param>
        /// <param name="workItemXmlData">Parsed XML data dictionary.</param>
        /// <returns></returns>
        private async Task<CreateWorkItemRequest> BuildWorkItemRequest(
            string groupName,
            string documentFileContent,
            string pdfFilePath,
            string xmlFilePath,
            Dictionary<string, Dictionary<string, string>> workItemXmlData)
        {
            // Both paths are required. The exception is thrown outside any try, so it escapes
            // through CreateWorkItemAsync to its caller.
            if (pdfFilePath is null || xmlFilePath is null) 
            {
                throw new ArgumentNullException("PDF or XML path is null. Cannot build work item request.");
            }

            // The group's XML is layered onto the process-level data, and the result drives the
            // process, name, document fields and folder fields below.
            workItemXmlData = _xmlParser.ParseAndUpdateXml(xmlFilePath, workItemXmlData, true);

            // With no PROCESS_NAME, GetProcess uses the PDF's first folder below the import root,
            // e.g. <import>\Invoices\a.pdf gives Invoices.
            var selectedProcess = await GetProcess(workItemXmlData, pdfFilePath);

            if (selectedProcess.ProcessID == 0)
            {
                using (LogContext.PushProperty("LogContext", nameof(WorkItemProcessor)))
                {
                    _logger.Warning("No valid process found for group {GroupName}", groupName);
                }
                // A default request has ProcessId 0, which CreateWorkItemAsync treats as a
                // failure.
                return new CreateWorkItemRequest();
            }

            // The process's DefaultDocTemplate is the cabinet used when the XML names none.
            var (documentTemplateName, documentCabinetId, documentFields) = await BuildDocumentDataAsync(workItemXmlData, selectedProcess?.DefaultDocTemplate);

            string workItemName = null;
            // PROCESS/WORKITEM_NAME overrides the name. A blank or missing value falls back to the
            // group's base name, e.g. the pair invoice_17.pdf and invoice_17.xml gives invoice_17.
            if (workItemXmlData.TryGetValue("PROCESS", out var processDict) &&
                processDict.TryGetValue("WORKITEM_NAME", out var value))
            {
                workItemName = value;
            }

            workItemName = string.IsNullOrWhiteSpace(workItemName) ? groupName : workItemName;

            var workItemRequest = new CreateWorkItemRequest
            {
                WorkItemName = workItemName,
                ProcessId = selectedProcess.ProcessID,
                Documents = new[]
                {
                    new CreateDocumentRequest
                    {
                        // The single document comes first in display order.
                        DocumentName = Path.GetFileName(pdfFilePath),
                        DocumentTemplateId = documentCabinetId,
                        DocumentTemplateName = documentTemplateName ?? string.Empty,
                        DocumentFile = documentFileContent,
                        DocumentFields = documentFields.ToArray(),
                        DisplayOrder = 1
                    }
                },
                FolderFields = GetMappedFolderFields(workItemXmlData, selectedProcess.ProcessID).ToArray(),
            };

            return workItemRequest;
        }

        /// <summary>
        /// Maps each FOLDER entry to a folder field value request when the process defines a field
        /// with exactly that name, compared case-sensitively. The value is passed on as the raw
        /// string, and the type comes from MapToFieldInstanceType. Unknown names are logged and
        /// dropped. When the process has no definitions, or none are loaded, every entry is dropped
        /// without a log; no FOLDER section gives an empty list.
        /// </summary>
        private List<CreateFolderFieldValueRequest> GetMappedFolderFields(
            Dictionary<string, Dictionary<string, string>> xmlData,
            int processId)
        {
            var folderFields = new List<CreateFolderFieldValueRequest>();

            if (xmlData.TryGetValue("FOLDER", out var folderSection))
            {
                foreach (var kvp in folderSection)
                {
                    if (_folderFields != null &&
                        _folderFields.TryGetValue(processId, out var folderFieldList))
                    {
                        var matchedField = folderFieldList.FirstOrDefault(f => f.FieldName == kvp.Key);
                        if (matchedField is not null)
                        {
                            folderFields.Add(new CreateFolderFieldValueRequest
                            {
                                FolderFieldId = matchedField.Id,
                                FolderFieldName = matchedField.FieldName,
                                FolderFieldType = MapToFieldInstanceType(matchedField.DataType),
                                FolderFieldValue = kvp.Value
                            });
                        }
                        else
                        {
                            using (LogContext.PushProperty("LogContext", nameof(WorkItemProcessor)))
                            {
                                _logger.Warning("Field {FieldName} with value {FieldValue} is not valid for process {ProcessId}", kvp.Key, kvp.Value, processId);
                            }
                        }
                    }
                }
            }

            return folderFields;
        }

        /// <summary>
        /// Processes the documents in a work item folder, including PDF and XML files.
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <param name="workItemXmlData"></param>
        /// <param name="workItemFolder"></param>
        /// <param name="selectedProcess"></param>
        /// <returns></returns>
        /// <exception cref="InvalidDataException"></exception>
        private async Task<List<CreateDocumentRequest>> ProcessDocumentsAsync(
            CancellationToken stoppingToken, Dictionary<string, Dictionary<string, string>> workItemXmlData,
            string workItemFolder, ProcessDto selectedProcess)
        {
            // Builds the document list for a subfolder work item and collects per-file errors,
            // which become an error report document.
            var documents = new List<CreateDocumentRequest>();
            var fileErrors = new List<(string fileName, string error)>();

            // Unsupported files start the error list and are excluded from grouping, so they are
            // neither converted nor grouped.
            var unsupportedFiles = _fileMover.GetUnsupportedFilesFor(workItemFolder);
            fileErrors.AddRange(unsupportedFiles);
            var unsupportedFullPathList = fileErrors.Select(e => e.fileName).ToList();

            // Pairs are not required here, and this grouping call also deletes done.txt.
            var groupedFiles = await GroupFilesAsync(workItemFolder, selectedProcess?.ProcessID ?? 0, stoppingToken, workItemXmlData, false, unsupportedFullPathList);

            foreach (var group in groupedFiles)
            {
                var groupName = group.Key;
                var files = group.Value;

                var (pdfFilePath, xmlFilePath) = FindFiles(files);

                // Groups without a PDF, such as a lone XML or a file whose conversion failed, are
                // skipped without an error entry.
                if (pdfFilePath is null) continue;

                var fileValidated = ValidateFilesForWorkitem(pdfFilePath, xmlFilePath);

                // Both parts are set only on failure; the failing file is reported and the group
                // is left out of the documents.
                if (fileValidated.fileName is not null && fileValidated.error is not null) 
                {
                    fileErrors.Add((fileValidated.fileName, fileValidated.error));
                    using (LogContext.PushProperty("LogContext", nameof(ProcessDocumentsAsync)))
                    {
                        _logger.Information("Invalid file {file} with {error} found for group {GroupName} in folder {WorkItemFolder}", fileValidated.fileName, fileValidated.error, groupName, workItemFolder);
                    }
                    continue;
                }

                if (xmlFilePath is not null)
                {
                    // Each group's XML is layered onto the running data, and the result replaces
                    // workItemXmlData for this group and every later group in the loop.
                    workItemXmlData = _xmlParser.ParseAndUpdateXml(xmlFilePath, workItemXmlData, true);
                }

                var documentFileContent = ConvertFileToBase64(pdfFilePath);

                // The process's DefaultDocTemplate is the cabinet used when this data names none.
                var (tpl, cabId, fields) = await BuildDocumentDataAsync(workItemXmlData, selectedProcess.DefaultDocTemplate);

                // Display order follows the loop: 1 for the first valid document, 2 for the next,
                // and so on.
                documents.Add(new CreateDocumentRequest
                {
                    DocumentName = Path.GetFileName(pdfFilePath) ?? groupName,
                    DocumentTemplateId = cabId,
                    DocumentTemplateName = tpl,
                    DocumentFile = documentFileContent,
                    DocumentFields = fields.ToArray(),
                    DisplayOrder = documents.Count + 1
                });
            }

            // Throws only when some group existed yet none became a document; a folder with
            // nothing to group passes with no documents.
            if (!documents.Any() && groupedFiles.Any())
                throw new InvalidDataException($"No valid documents found for group {workItemFolder}");

            if (fileErrors.Any())
            {
                // The error report is added last to the list but with display order 0, ahead of
                // every real document, using cabinet id 1 and DefaultTemplate with no fields.
                documents.Add(new CreateDocumentRequest
                {
                    DocumentName = errorFileReportName,
                    DocumentTemplateId = 1,
                    DocumentTemplateName = "DefaultTemplate",
                    DocumentFile = _pdfGenerator.Generate(fileErrors),
                    DocumentFields = null,
                    DisplayOrder = 0
                });
                // Every reported file, unsupported or invalid, is moved to error here; the folder
                // itself is moved afterwards by ProcessWorkItemSubfolder.
                MoveFilesToError(fileErrors.Select(f => f.fileName).ToList());
            }

            return documents;
        }

        /// <summary>
        /// Resolves the process from the XML's PROCESS_NAME and PROCESS_VER, falling back to the
        /// path. The second argument is used only for that fallback and can be any path below the
        /// import root.
        /// </summary>
        private async Task<ProcessDto> GetProcess(Dictionary<string, Dictionary<string, string>> workItemXmlData,
            string pdfFilePath)
        {
            string processName = null;
            // 0 means no version was given; a missing PROCESS_VER and a non-numeric one both leave
            // it at 0.
            int processVersion = 0;

            if (workItemXmlData.TryGetValue("PROCESS", out var proc))
            {
                if (proc.TryGetValue("PROCESS_NAME", out var name)) { processName = name; }
                if (proc.TryGetValue("PROCESS_VER", out var verStr) &&
                    int.TryParse(verStr, out var ver)) { processVersion = ver; }
            }

            if (string.IsNullOrWhiteSpace(processName))
            {
                // Takes the first segment below the import root, but only when there are at least
                // two segments. For root C:\in and C:\in\Invoices\WI1 the parts are Invoices and
                // WI1, giving Invoices; a file directly in the root yields no name.
                var relative = Path.GetRelativePath(_importDir, pdfFilePath);
                var parts = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (parts.Length >= 2) { processName = parts[0]; }
            }

            var validGroupedDtos = await _processService.GetValidProcessesAsync();
            // Process names match case-insensitively, and every version under a matching name
            // becomes a candidate.
            var candidates = validGroupedDtos
                .Where(p => string.Equals(p.Key, processName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value);

            // An empty ProcessDto signals that nothing was found; callers test for ProcessID 0 or
            // an empty ProcessName.
            if (!candidates.Any())
            {
                using (LogContext.PushProperty("LogContext", nameof(WorkItemProcessor)))
                {
                    _logger.Warning("No valid process found for {ProcessName}", processName);
                }
                return new ProcessDto();
            }

            // A single candidate wins whatever version was asked for. Version 0 picks the highest
            // ProcessVersion; otherwise only an exact match counts. With versions 1, 2 and 3,
            // PROCESS_VER 2 gives 2, no version gives 3, and 5 gives no match.
            ProcessDto selectedProcess;
            if (candidates.Count() == 1) selectedProcess = candidates.FirstOrDefault();
            else if (processVersion == 0) selectedProcess = candidates.OrderByDescending(dto => dto.ProcessVersion).FirstOrDefault();
            else selectedProcess = candidates.FirstOrDefault(dto => dto.ProcessVersion == processVersion);

            if (selectedProcess is null)
            {
                using (LogContext.PushProperty("LogContext", nameof(WorkItemProcessor)))
                {
                    _logger.Warning("No valid process found for {ProcessName} with version {ProcessVersion}", processName, processVersion);
                }
                return new ProcessDto();
            }

            return selectedProcess;
        }
        /// <summary>
        /// Attempts to create a work item using the provided request and files.
        /// If the creation fails, the caller moves the files to the error folder.
        /// </summary>
        /// <param name="workItemRequest"></param>
        /// <param name="groupName"></param>
        /// <param name="workItemFolder"></param>
        /// <param name="pdfFilePath"></param>
        /// <param name="xmlFilePath"></param>
        /// <returns></returns>
        private async Task<bool> TryCreateWorkItem(CreateWorkItemRequest workItemRequest,
            string groupName, string workItemFolder,
            string pdfFilePath = null, string xmlFilePath = null)
        {
            // Both paths must be set. The check sits outside the try, so a null path throws to the
            // caller instead of returning false; service exceptions are logged with the group and
            // folder and turned into false.
            if (pdfFilePath is null || xmlFilePath is null)
            {
                throw new ArgumentNullException("PDF or XML path is null. Cannot build work item request.");
            }
            try
            {
                await _workItemService.CreateWorkItem(workItemRequest, "pdadmin");
                return true;
            }
            catch (Exception ex)
            {
                using (LogContext.PushProperty("LogContext", nameof(TryCreateWorkItem)))
                {
                    _logger.Error(ex, "Failed to create work item for group {GroupName} in folder {WorkItemFolder}", groupName, workItemFolder);
                }
                return false;
            }
        }
        /// <summary>
        /// Attempts to create a work item using the provided request and files.
        /// If the creation fails, the caller moves the files to the error folder.
        /// </summary>
        /// <param name="workItemRequest"></param>
        /// <param name="groupName"></param>
        /// <param name="workItemFolder"></param>
        private async Task<bool> TryCreateWorkItem(CreateWorkItemRequest workItemRequest,
            string groupName, string workItemFolder)
        {

            // This overload serves subfolder work items, which have no single PDF/XML pair; any
            // service exception becomes false.
            try
            {
                await _workItemService.CreateWorkItem(workItemRequest, "pdadmin");
                return true;
            }
            catch (Exception ex)
            {
                using (LogContext.PushProperty("LogContext", nameof(TryCreateWorkItem)))
                {
                    _logger.Error(ex, "Failed to create work item for group {GroupName} in folder {WorkItemFolder}", groupName, workItemFolder);
                }
                return false;
            }
        }

        /// <summary>
        /// Maps a numeric DataType to the FieldInstanceType enum.
        /// </summary>
        private FieldInstanceType MapToFieldInstanceType(int dataType)
        {
            // Codes 5 and 6 map to String and Number, 1 maps to Boolean, and every other code
            // falls back to String, so an unknown code never causes a failure.
            return dataType switch
            {
                5 => FieldInstanceType.String,
                1 => FieldInstanceType.Boolean,
                6 => FieldInstanceType.Number,
                _ => FieldInstanceType.String // default fallback
            };
        }

        /// <summary>
        /// Attempts to translate a string-based field type name into the ATDocumentFieldType enum.
        /// </summary>
        private static bool TryMapFieldType(string fieldTypeName, out ATDocumentFieldType fieldType)
        {
            // The out value stays String when the result is false. Matching ignores surrounding
            // spaces and case, e.g. " Decimal " and "number" both give Decimal, and "date" gives
            // DateTime.
            fieldType = ATDocumentFieldType.String;

            if (string.IsNullOrWhiteSpace(fieldTypeName))
                return false;

            switch (fieldTypeName.Trim().ToLowerInvariant())
            {
                case "boolean":
                    fieldType = ATDocumentFieldType.Boolean;
                    return true;
                case "integer":
                    fieldType = ATDocumentFieldType.Integer;
                    return true;
                case "number":
                case "decimal":
                    fieldType = ATDocumentFieldType.Decimal;
                    return true;
                case "date":
                    fieldType = ATDocumentFieldType.DateTime;
                    return true;
                case "string":
                    fieldType = ATDocumentFieldType.String;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Attempts to convert a raw string value into the CLR type expected by the document field.
        /// </summary>
        private bool TryConvertValue(string value, ATDocumentFieldType expectedType, out object? convertedValue)
        {
            // The TryParse methods read numbers and dates with the current culture, so "1,5"
            // parses as a decimal in some cultures and not in others, while bool.TryParse accepts
            // only true or false in any letter case. String always succeeds, even for null, and an
            // enum value not listed ends with false.
            convertedValue = null;

            try
            {
                switch (expectedType)
                {
                    case ATDocumentFieldType.Boolean:
                        if (bool.TryParse(value, out var boolResult))
                        {
                            convertedValue = boolResult;
                            return true;
                        }
                        break;

                    case ATDocumentFieldType.Integer:
                        if (int.TryParse(value, out var intResult))
                        {
                            convertedValue = intResult;
                            return true;
                        }
                        break;

                    case ATDocumentFieldType.Decimal:
                        if (decimal.TryParse(value, out var decimalResult))
                        {
                            convertedValue = decimalResult;
                            return true;
                        }
                        break;

                    case ATDocumentFieldType.DateTime:
                        if (DateTime.TryParse(value, out var dateTimeResult))
                        {
                            convertedValue = dateTimeResult;
                            return true;
                        }
                        break;

                    case ATDocumentFieldType.String:
                        convertedValue = value;
                        return true;
                }
            }
            catch (Exception ex)
            {
                // TryParse does not throw on bad text, so only unexpected failures reach this log.
                using (LogContext.PushProperty("LogContext", nameof(TryConvertValue)))
                {
                    _logger.Error(ex, "Failed to convert value '{Value}' to type '{ExpectedType}'", value, expectedType);
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a list of document field requests based on the parsed XML data and the document cabinet data.
        /// </summary>
        private async Task<(string? documentTemplateName, int documentCabinetId, List<UpdateDocumentFieldRequest> documentFields)>
            BuildDocumentDataAsync(Dictionary<string, Dictionary<string, string>> workItemXmlData, int? fallbackTemplateId = null)
        {
            // Returns the cabinet name, cabinet id and typed field list for one document. With no
            // DOCUMENT section, or no DOC_CABINET in it, the cabinet is the fallback id (1 when
            // none is given), and its name is looked up in the cabinet data.
            int documentCabinetId = 0;
            var documentFields = new List<UpdateDocumentFieldRequest>();
            string? documentTemplateName;

            if (workItemXmlData.TryGetValue("DOCUMENT", out var documentData))
            {
                documentTemplateName = documentData.TryGetValue("DOC_CABINET", out var cabinet) ? cabinet : null;

                if (string.IsNullOrWhiteSpace(documentTemplateName))
                {
                    var cabinetData = await _documentCabinetService.GetCabinetDataAsync();
                    // FirstOrDefault over the cabinet pairs yields a default pair with a null key
                    // when no cabinet has the fallback id, so the name becomes DefaultTemplate.
                    documentTemplateName = cabinetData.FirstOrDefault(c => c.Value == fallbackTemplateId).Key ?? "DefaultTemplate";
                    documentCabinetId = fallbackTemplateId ?? 1;
                }
                else
                {
                    // A named cabinet is resolved to its id by the service, and fields below are
                    // looked up under that id.
                    documentCabinetId = await _documentCabinetService.GetCabinetIdByNameAsync(documentTemplateName);
                }

                // Fields are mapped only when definitions for the cabinet are loaded; otherwise
                // the list stays empty without a log. Every DOCUMENT entry is checked, DOC_CABINET
                // included, which is logged as not valid when no field has that name.
                if (_documentFields != null && _documentFields.TryGetValue(documentCabinetId, out var fieldList))
                {
                    foreach (var kvp in documentData)
                    {
                        // Field names match exactly and case-sensitively.
                        var matchedField = fieldList.FirstOrDefault(f => f.FieldName == kvp.Key);
                        if (matchedField is not null)
                        {
                            if (TryMapFieldType(matchedField.FieldDataType, out var expectedType))
                            {
                                // The converted value only decides whether the field is kept; the
                                // request carries the original string and the mapped type.
                                if (TryConvertValue(kvp.Value, expectedType, out var parsedValue))
                                {
                                    documentFields.Add(new UpdateDocumentFieldRequest
                                    {
                                        FieldName = kvp.Key,
                                        FieldType = expectedType,
                                        FieldValue = kvp.Value
                                    });
                                }
                                else
                                {
                                    using (LogContext.PushProperty("LogContext", nameof(WorkItemProcessor)))
                                    {
                                        _logger.Warning(
                                            "Field '{FieldName}' in cabinet {CabinetId} has value '{FieldValue}' which is not convertible to {ExpectedType}",
                                            kvp.Key, documentCabinetId, kvp.Value, expectedType);
                                    }
                                }
                            }
                            else
                            {
                                using (LogContext.PushProperty("LogContext", nameof(WorkItemProcessor)))
                                {
                                    _logger.Warning(
                                        "Unrecognized FieldType '{FieldDataType}' for field '{FieldName}' in cabinet {CabinetId}",
                                        matchedField.FieldDataType, kvp.Key, documentCabinetId);
                                }
                            }
                        }
                        else
                        {
                            using (LogContext.PushProperty("LogContext", nameof(WorkItemProcessor)))
                            {
                                _logger.Warning("Field {FieldName} with value {FieldValue} is not valid for cabinet {CabinetId}", kvp.Key, kvp.Value, documentCabinetId);
                            }
                        }
                    }
                }
            }
            else
            {
                var cabinetData = await _documentCabinetService.GetCabinetDataAsync();
                documentTemplateName = cabinetData.FirstOrDefault(c => c.Value == fallbackTemplateId).Key ?? "DefaultTemplate";
                documentCabinetId = fallbackTemplateId ?? 1;
            }

            return (documentTemplateName, documentCabinetId, documentFields);
        }
        /// <summary>
        /// Deletes generated PDF files that were converted from other formats, ensuring only original files remain. 
        /// This method iterates through the provided list of files, checks if they are generated PDFs, and deletes them along with their associated marker files.
        /// </summary>
        /// <param name="files"></param>
        private void DeleteConvertedArtifacts(List<string> files)
        {
            // Deletes only a PDF that has a matching marker, along with that marker, so originals
            // and PDFs that existed before conversion are kept and non-PDF paths are ignored. E.g.
            // after report.docx was converted, passing report.pdf deletes report.pdf and
            // report.pdf.marker. A failure on one file is logged and the loop continues.
            foreach (var file in files)
            {
                try
                {
                    if (file.EndsWith(pdfExt, StringComparison.OrdinalIgnoreCase))
                    {
                        var markerPath = file + marker;
                        if (File.Exists(markerPath))
                        {
                            File.Delete(file);
                            File.Delete(markerPath);
                            using (LogContext.PushProperty("LogContext", nameof(DeleteConvertedArtifacts)))
                            {
                                _logger.Information("Deleted generated PDF file {PdfFile} and marker {MarkerFile}", file, markerPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to delete converted artifact {File}", file);
                }
            }
        }

        /// <summary>
        /// Filters files in a folder excluding Done.txt and optionally excluded files.
        /// </summary>
        private List<string> FilterInitialFiles(string workItemFolder, string processOrWorkItemName, List<string>? filesToExclude)
        {
            // Lists top-level files only, leaving out done.txt and any path in filesToExclude
            // (full path, ignoring case). ConvertEligibleFilesAsync later changes the returned
            // list in place.
            return Directory.GetFiles(workItemFolder)
                .Where(f =>
                {
                    var name = Path.GetFileName(f);
                    return
                        !name.Equals(done, StringComparison.OrdinalIgnoreCase) &&
                        (filesToExclude == null || !filesToExclude.Contains(f, StringComparer.OrdinalIgnoreCase));
                })
                .ToList();
        }
        /// <summary>
        /// Groups files by base name and optionally requires XML + PDF pairs.
        /// </summary>
        private Dictionary<string, List<string>> GetGroupedFiles(
            string workItemFolder,
            string processOrWorkItemName,
            List<string>? filesToExclude,
            bool requirePair)
        {
            // Reads the directory again, so PDFs generated by conversion are included, while
            // done.txt, the folder's own XML, marker files and excluded paths are left out.
            var files = Directory.GetFiles(workItemFolder)
                .Where(f =>
                {
                    var name = Path.GetFileName(f);
                    return
                        !name.Equals(done, StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals(processOrWorkItemName + xmlExt, StringComparison.OrdinalIgnoreCase) &&
                        !name.EndsWith(marker, StringComparison.OrdinalIgnoreCase) &&
                        (filesToExclude == null || !filesToExclude.Contains(f, StringComparer.OrdinalIgnoreCase));
                })
                .ToList();           

            // Groups by name without extension, e.g. scan1.tif, scan1.pdf and scan1.xml form group
            // scan1. GroupBy uses the default string comparer, so keys are case-sensitive and
            // Scan1.pdf would form a separate group.
            var grouped = files.GroupBy(f => Path.GetFileNameWithoutExtension(f));

            if (requirePair)
            {
                // With pairs required, a group is kept only if it has at least one XML and one
                // PDF; scan1.tif alone, after a failed conversion, would be dropped.
                grouped = grouped.Where(g =>
                    g.Any(f => f.EndsWith(xmlExt, StringComparison.OrdinalIgnoreCase)) &&
                    g.Any(f => f.EndsWith(pdfExt, StringComparison.OrdinalIgnoreCase)));
            }

            return grouped.ToDictionary(g => g.Key, g => g.ToList());
        }
        /// <summary>
        /// Converts eligible files to PDF format if they are not already in PDF format and match the specified process ID and XML data.
        /// </summary>
        private async Task ConvertEligibleFilesAsync(
            List<string> files,
            int processID,
            string processOrWorkItemName,
            CancellationToken token,
            Dictionary<string, Dictionary<string, string>> xmlData)
        {
            // The folder's own XML is parsed into xmlData when it passes Required validation, then
            // removed from the list so the loop below never considers it; the removal changes the
            // caller's list.
            var initialXmlPath = files.FirstOrDefault(f => Path.GetFileName(f).Equals(processOrWorkItemName + xmlExt, StringComparison.OrdinalIgnoreCase));
            if (initialXmlPath is not null)
            {
                var xmlIsValid = _xmlValidator.ValidateXml(initialXmlPath, XmlValidationLevel.Required.ToString());
                if (xmlIsValid)
                {
                    xmlData = _xmlParser.ParseAndUpdateXml(initialXmlPath, xmlData);
                }
                files.Remove(initialXmlPath);
            }
            
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();

                var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                var name = Path.GetFileName(file);
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(file);

                // Only files other than PDF and XML are candidates for conversion.
                var isTargetFile = ext == "pdf" || ext == "xml";

                if (!isTargetFile && !name.Equals(processOrWorkItemName + xmlExt, StringComparison.OrdinalIgnoreCase))
                {
                    // A sibling XML with the same base name, e.g. scan1.xml for scan1.tif, adds
                    // its data if it passes Required validation.
                    var xmlPath = files.FirstOrDefault(f => Path.GetFileName(f).Equals(fileNameWithoutExt + xmlExt, StringComparison.OrdinalIgnoreCase));

                    ProcessDto? process = null;

                    if (xmlPath is not null)
                    {
                        var xmlIsValid = _xmlValidator.ValidateXml(xmlPath, XmlValidationLevel.Required.ToString());
                        if (xmlIsValid)
                        {
                            xmlData = _xmlParser.ParseAndUpdateXml(xmlPath, xmlData);
                        }
                    }

                    // Section and key names are matched ignoring case; a missing key yields null.
                    var processName = xmlData.Where(kvp => kvp.Key.Equals("PROCESS", StringComparison.OrdinalIgnoreCase))
                        .SelectMany(kvp => kvp.Value)
                        .FirstOrDefault(kvp => kvp.Key.Equals("PROCESS_NAME", StringComparison.OrdinalIgnoreCase)).Value;

                    var processVersion = xmlData.Where(kvp => kvp.Key.Equals("PROCESS", StringComparison.OrdinalIgnoreCase))
                        .SelectMany(kvp => kvp.Value)
                        .FirstOrDefault(kvp => kvp.Key.Equals("PROCESS_VER", StringComparison.OrdinalIgnoreCase)).Value;

                    // The folder name is tried first with the parsed version. The XML's process
                    // name is tried only when that fails and a PROCESS_VER value exists; a
                    // non-numeric version is passed as null.
                    if (!string.IsNullOrWhiteSpace(processName))
                    {
                        int? parsedVersion = int.TryParse(processVersion, out var version) ? version : null;
                        process = await _processService.GetProcessByNameAndVersionAsync(processOrWorkItemName, parsedVersion);

                        if (process is null && processVersion is not null)
                        {
                            process = await _processService.GetProcessByNameAndVersionAsync(processName, parsedVersion);
                        }
                    }

                    // A missing or different process is only logged. Whether the file is converted
                    // is then decided by ShouldConvertAsync for the extension and the given
                    // processID.
                    if (process is null || process.ProcessID != processID)
                    {
                        using (LogContext.PushProperty("LogContext", nameof(ConvertEligibleFilesAsync)))
                        {
                            _logger.Warning("Process ID {ProcessID} does not match XML data for file {FileName}. Skipping conversion.", processID, file);
                        }
                    }

                    var shouldConvert = await _fileConverterService.ShouldConvertAsync(ext, processID);
                    if (!shouldConvert)
                    {
                        continue;
                    }

                    // The output keeps the input's base name, e.g. scan1.tif gives scan1.pdf,
                    // which lets it join scan1's group.
                    var outputPdf = Path.ChangeExtension(file, pdfExt);
                    var markerPath = outputPdf + marker;

                    // An existing PDF with that name is left alone and gets no marker, so it
                    // counts as an original and is not removed by DeleteConvertedArtifacts.
                    if (!File.Exists(outputPdf))
                    {
                        if (await _fileConverterService.TryConvertToPdfAsync(file, outputPdf, processID, token))
                        {
                            // The marker is created only after a successful conversion, and it is
                            // what later allows the generated PDF to be deleted.
                            File.Create(markerPath).Dispose(); 
                            using (LogContext.PushProperty("LogContext", nameof(ConvertEligibleFilesAsync)))
                            {
                                _logger.Information("Converted {Input} to {Pdf}", file, outputPdf);
                            }
                        }
                        else
                        {
                            // A failed conversion leaves no PDF, so this file's group lacks one
                            // and is dropped or skipped later.
                            using (LogContext.PushProperty("LogContext", nameof(ConvertEligibleFilesAsync)))
                            {
                                _logger.Error("Failed to convert {Input}", file);
                            }
                        }                    
                    }
                }
            }
        }
        /// <summary>
        /// Deletes the Done.txt file from the specified work item folder if it exists. 
        /// This method ensures that the folder is cleaned up of the marker file after processing is complete.
        /// </summary>
        /// <param name="workItemFolder"></param>
        private void CleanupDoneFile(string workItemFolder)
        {
            // A deletion failure is only logged, and a missing done.txt is logged as a warning.
            var donePath = Path.Combine(workItemFolder, done);
            if (File.Exists(donePath))
            {
                try
                {
                    File.Delete(donePath);
                    using (LogContext.PushProperty("LogContext", nameof(CleanupDoneFile)))
                    {
                        _logger.Information("Deleted Done.txt from {Folder}", workItemFolder);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to delete Done.txt in {Folder}", workItemFolder);
                }
            }
            else
            {
                using (LogContext.PushProperty("LogContext", nameof(CleanupDoneFile)))
                {
                    _logger.Warning("Done.txt not found in {Folder}", workItemFolder);
                }
            }
        }
    }
}
