namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IFileMover
{
    /// <summary>
    /// Each entry pairs a file path with the reason text reported for it.
    /// </summary>
    IReadOnlyList<(string Path, string Reason)> GetUnsupportedFilesFor(string folderPath);
    /// <summary>
    /// By default only the top level of folderPath is searched.
    /// </summary>
    void MoveInvalidFilesToError(string folderPath, SearchOption searchOption = SearchOption.TopDirectoryOnly);
    void MoveFilesToError(List<string> sourceFilePaths);
    void MoveFileToProcessed(string sourceFilePath, string destinationPath);
}
