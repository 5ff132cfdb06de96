namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IFolderMover
{
    /// <summary>
    /// errorLocation is optional; the calls in WorkItemProcessor always leave it out.
    /// </summary>
    void MoveInvalidFolderToError(string folderPath, string? errorLocation = null);
    void MoveProcessedFolder(string folderPath, string backupLocation);
}
