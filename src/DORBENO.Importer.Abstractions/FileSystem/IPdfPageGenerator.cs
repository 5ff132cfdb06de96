namespace DORBENO.Importer.Abstractions.FileSystem;

public interface IPdfPageGenerator<T>
{
    /// <summary>Generates a PDF from the data and returns it Base64-encoded.</summary>
    string Generate(T data);
}
