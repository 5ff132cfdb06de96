using DORBENO.Importer.Abstractions.Interfaces;

namespace DORBENO.Importer.Worker.Tests;

public class OfficeConversionTests
{
    [Theory]
    [InlineData("word.docx", "Quarterly report")]
    [InlineData("word.doc", "Quarterly report")]
    [InlineData("memo.txt", "Quarterly report")]
    [InlineData("sheet.xlsx", "4711")]
    [InlineData("sheet.xls", "4711")]
    [InlineData("slides.pptx", "Quarterly report")]
    public async Task OfficeFile_IsImportedAsThePdfLibreOfficeRendered_ThenTheGeneratedPdfIsDeletedAndTheFileArchived(string sample, string text)
    {
        var importer = new Importer();
        importer.CopySample(sample, "import/Invoices/" + sample);
        importer.Write($"import/Invoices/{Path.GetFileNameWithoutExtension(sample)}.xml", Importer.DocumentXml);

        await importer.RunCycleUntil(() => importer.Exists("archive/Invoices/" + sample));

        var document = importer.WorkItems().Single().Documents.Single();
        // The document is the rendered PDF, named after the sample with a .pdf extension.
        Assert.Equal(Path.ChangeExtension(sample, ".pdf"), document.DocumentName);
        Assert.Contains(text, importer.PdfText(document.DocumentFile));
        // Nothing is left in the import folder: not the generated PDF, not the original and not
        // its XML.
        Assert.Empty(Directory.GetFiles(importer.Path("import/Invoices")));
    }

    [Fact]
    public async Task DoNotConvertRule_LeavesTheFileUnconverted_AndACorruptDocumentGoesToErrorWhileTheOthersImport()
    {
        var importer = new Importer();
        importer.WriteImage("import/Contracts/logo.png", 40, 40);
        importer.Write("import/Contracts/logo.xml", Importer.DocumentXml);
        // This is not a Word document, so its conversion fails.
        importer.Write("import/Contracts/broken.docx", "no word document");
        importer.Write("import/Contracts/broken.xml", Importer.DocumentXml);
        importer.WritePdf("import/Contracts/contract.pdf");
        importer.Write("import/Contracts/contract.xml", Importer.DocumentXml);

        await importer.RunCycleUntil(() => importer.Exists("archive/Contracts/contract.pdf") && importer.Exists("error/Contracts/broken.docx"));

        Assert.Equal("contract.pdf", importer.WorkItems().Single().Documents.Single().DocumentName);
        // The PNG is neither converted nor moved.
        Assert.True(importer.Exists("import/Contracts/logo.png"));
        Assert.False(importer.Exists("import/Contracts/logo.pdf"));
    }

    [Fact]
    public async Task ShouldConvert_OnlyAllowedExtensionsThatAConverterTakes_AndNotThoseTheProcessExcludes()
    {
        var converterService = new Importer().Get<IFileConverterService>();

        // A leading dot and upper case don't matter. Process 3 excludes PNG, no converter takes
        // PDF, and EXE is not allowed.
        Assert.True(await converterService.ShouldConvertAsync(".PNG", 2));
        Assert.False(await converterService.ShouldConvertAsync("png", 3));
        Assert.False(await converterService.ShouldConvertAsync("pdf", 2));
        Assert.False(await converterService.ShouldConvertAsync("exe", 2));
    }
}
