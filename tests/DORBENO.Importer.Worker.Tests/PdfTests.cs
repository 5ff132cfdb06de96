using DORBENO.Importer.Abstractions.Interfaces;

namespace DORBENO.Importer.Worker.Tests;

public class PdfTests
{
    [Fact]
    public void PdfValidation_AcceptsAGoodPdf_AndRejectsMissingEmptyTooLargeProtectedAndNonPdfFiles()
    {
        // The limit is 1 MB, so large.pdf below is one byte over it.
        var importer = new Importer("--GeneralImportSettings:MaxPdfSizeMB=1");
        var validator = importer.Get<IDocumentValidator>();

        Assert.True(validator.ValidatePdf(importer.WritePdf("good.pdf")));
        Assert.False(validator.ValidatePdf(importer.Path("missing.pdf")));
        Assert.False(validator.ValidatePdf(importer.Write("empty.pdf", string.Empty)));
        // 'x' is one byte in UTF-8, so this is 1024 * 1024 + 1 = 1,048,577 bytes.
        Assert.False(validator.ValidatePdf(importer.Write("large.pdf", new string('x', 1024 * 1024 + 1))));
        Assert.False(validator.ValidatePdf(importer.WritePdf("protected.pdf", password: "secret")));
        // This file is readable but is not a PDF.
        Assert.False(validator.ValidatePdf(importer.Write("text.pdf", "plain text")));
        Assert.Contains("PDF file size exceeds limit", importer.Log);
        Assert.Contains("PDF file is encrypted/protected", importer.Log);
    }

    [Fact]
    public async Task ErrorReport_IsAPdfListingEachFailedFileWithItsReason_OnAsManyPagesAsItNeeds()
    {
        var importer = new Importer();
        // done.txt marks W as a finished work item folder.
        importer.Write("import/Invoices/W/done.txt", string.Empty);
        importer.WritePdf("import/Invoices/W/scan.pdf");
        for (var i = 0; i < 60; i++)
            importer.Write($"import/Invoices/W/f{i:00}.exe", "binary");

        await importer.RunCycleUntil(() => importer.Exists("archive/Invoices/W"));

        var report = importer.WorkItems().Single().Documents.Single(d => d.DocumentName == "ErrorReport.pdf");
        // Sixty failed files need a second page, and no more.
        Assert.Equal(2, Importer.OpenPdf(report.DocumentFile).PageCount);
        var text = importer.PdfText(report.DocumentFile);
        Assert.Contains("Error Report", text);
        for (var i = 0; i < 60; i++)
            Assert.Contains($"W/f{i:00}.exe | Reason: Unsupported extension", text);
    }

    [Fact]
    public async Task Images_BecomeOnePagePdfsOfTheImagesSize_ScaledDownTo2500Points_AndAreArchived()
    {
        var importer = new Importer();
        // At 96 dpi, 4000 x 1000 px is 3000 x 750 pt; scaled down to 2500 wide, that is 2500 x
        // 625.
        importer.WriteImage("import/Invoices/wide.png", 4000, 1000);
        // 200 x 100 px gives 150 x 75 pt, and 96 x 192 px gives 72 x 144 pt, both under 2500.
        importer.WriteImage("import/Invoices/photo.jpg", 200, 100);
        importer.WriteImage("import/Invoices/scan.jpeg", 96, 192);
        foreach (var name in new[] { "wide", "photo", "scan" })
            importer.Write($"import/Invoices/{name}.xml", Importer.DocumentXml);

        await importer.RunCycleUntil(() => new[] { "wide.png", "photo.jpg", "scan.jpeg", "wide.xml", "photo.xml", "scan.xml" }
            .All(f => importer.Exists("archive/Invoices/" + f)));

        var pages = importer.WorkItems().Select(w => w.Documents.Single())
            .ToDictionary(d => d.DocumentName, d => Importer.OpenPdf(d.DocumentFile).Pages.Cast<PdfSharpCore.Pdf.PdfPage>().Single());
        Assert.Equal((2500, 625), ((int)pages["wide.pdf"].Width.Point, (int)pages["wide.pdf"].Height.Point));
        Assert.Equal((150, 75), ((int)pages["photo.pdf"].Width.Point, (int)pages["photo.pdf"].Height.Point));
        Assert.Equal((72, 144), ((int)pages["scan.pdf"].Width.Point, (int)pages["scan.pdf"].Height.Point));
        Assert.Empty(Directory.GetFiles(importer.Path("import/Invoices")));
    }

    [Fact]
    public async Task TiffGifAndBmp_BecomePdfsWithOnePagePerFrame()
    {
        var importer = new Importer();
        // The sample has three frames, so its PDF has three pages.
        importer.CopySample("frames.tif", "import/Invoices/frames.tif");
        importer.WriteImage("import/Invoices/logo.gif", 40, 40);
        importer.WriteImage("import/Invoices/plan.bmp", 40, 40);
        foreach (var name in new[] { "frames", "logo", "plan" })
            importer.Write($"import/Invoices/{name}.xml", Importer.DocumentXml);

        await importer.RunCycleUntil(() => new[] { "frames.tif", "logo.gif", "plan.bmp" }.All(f => importer.Exists("archive/Invoices/" + f)));

        var pageCounts = importer.WorkItems().Select(w => w.Documents.Single())
            .ToDictionary(d => d.DocumentName, d => Importer.OpenPdf(d.DocumentFile).PageCount);
        Assert.Equal(new Dictionary<string, int> { ["frames.pdf"] = 3, ["logo.pdf"] = 1, ["plan.pdf"] = 1 }, pageCounts);
        Assert.Empty(Directory.GetFiles(importer.Path("import/Invoices")));
    }
}
