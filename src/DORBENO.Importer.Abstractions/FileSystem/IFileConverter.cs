namespace DORBENO.Importer.Abstractions.FileSystem;

/// <summary>
/// Converts the file at inputPath into outputPath; CanConvert decides by extension alone.
/// </summary>
public interface IFileConverter
{
    bool CanConvert(string extension);
    Task ConvertAsync(string inputPath, string outputPath, CancellationToken cancellationToken);
}
