/*
 * Contract for deciding per process whether an extension is converted, and for converting to PDF.
 */
namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IFileConverterService
{
    Task<bool> ShouldConvertAsync(string extension, int processId);
    Task<bool> TryConvertToPdfAsync(string inputPath, string outputPath, int processId, CancellationToken cancellationToken);
}
