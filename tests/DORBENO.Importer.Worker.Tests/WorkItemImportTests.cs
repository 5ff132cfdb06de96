/*
 * Runs the importer worker end to end on folders under import/ and checks what ends up in
 * archive/, in error/ and as work items. Each test builds its own Importer helper and writes PDFs
 * and XML sidecars. It then polls RunCycleUntil until a file or log condition holds, and only then
 * asserts. Cases cover a PDF/XML pair in a process folder, a pair at the root that names its own
 * process, process-level default XML, work item subfolders that wait for done.txt, and several
 * failure paths.
 */
using DORBENO.Core.Enums;

namespace DORBENO.Importer.Worker.Tests;

public class WorkItemImportTests
{
    /// <summary>
    /// Shared sidecar: PROCESS gives the work item name, FOLDER and DOCUMENT carry fields. Region
    /// and Paid ("maybe") are expected to be dropped, since the assertions below list only the
    /// other fields.
    /// </summary>
    private const string InvoiceXml = """
        <IMPORT>
          <PROCESS><WORKITEM_NAME>Invoice 4711</WORKITEM_NAME></PROCESS>
          <FOLDER><CustomerNo>10023</CustomerNo><CustomerName>ACME</CustomerName><Approved>true</Approved><Region>North</Region></FOLDER>
          <DOCUMENT>
            <DOC_CABINET>Invoice</DOC_CABINET>
            <InvoiceNo>4711</InvoiceNo><Amount>12.50</Amount><Paid>maybe</Paid><InvoiceDate>2026-12-01</InvoiceDate><Supplier>Globex</Supplier>
          </DOCUMENT>
        </IMPORT>
        """;

    [Fact]
    public async Task PairInAProcessFolder_BecomesOneWorkItemOfTheHighestVersion_WithTypedFields_AndIsArchived()
    {
        var importer = new Importer();
        // The Base64 of the bytes at the returned path is what the imported DocumentFile must
        // equal.
        var pdf = importer.WritePdf("import/Invoices/inv1.pdf");
        var pdfContent = Convert.ToBase64String(File.ReadAllBytes(pdf));
        importer.Write("import/Invoices/inv1.xml", InvoiceXml);

        // Waits until both halves of the pair are archived, which marks the pair as finished.
        await importer.RunCycleUntil(() => importer.Exists("archive/Invoices/inv1.pdf") && importer.Exists("archive/Invoices/inv1.xml"));

        var workItem = Assert.Single(importer.WorkItems());
        // A pair in the Invoices folder is expected under process id 2, named from WORKITEM_NAME.
        Assert.Equal(("Invoice 4711", 2), (workItem.WorkItemName, workItem.ProcessId));
        var document = Assert.Single(workItem.Documents);
        Assert.Equal(("inv1.pdf", 2, "Invoice", pdfContent), (document.DocumentName, document.DocumentTemplateId, document.DocumentTemplateName, document.DocumentFile));
        // Document fields are compared in order with their types: "4711" as Integer, "12.50" as
        // Decimal, the date as DateTime. Paid does not appear.
        Assert.Equal(
            new[] { ("InvoiceNo", ATDocumentFieldType.Integer, "4711"), ("Amount", ATDocumentFieldType.Decimal, "12.50"),
                ("InvoiceDate", ATDocumentFieldType.DateTime, "2026-12-01"), ("Supplier", ATDocumentFieldType.String, "Globex") },
            document.DocumentFields!.Select(f => (f.FieldName, f.FieldType, f.FieldValue)));
        // Folder fields carry ids 20 to 22 beside their names. Region from the sidecar is not
        // expected among them.
        Assert.Equal(
            new[] { (20, "CustomerNo", FieldInstanceType.Number, "10023"), (21, "CustomerName", FieldInstanceType.String, "ACME"),
                (22, "Approved", FieldInstanceType.Boolean, "true") },
            workItem.FolderFields.Select(f => (f.FolderFieldId, f.FolderFieldName, f.FolderFieldType, f.FolderFieldValue)));
    }

    [Fact]
    public async Task ProcessFolder_IsFullyImportedWhenItsCycleEnds()
    {
        // The stop condition is the end-of-cycle log line, not a file appearing. So the counts
        // below show that every pair was handled within that one cycle.
        var importer = new Importer("--GeneralImportSettings:PauseTimeMinutes=599");
        for (var i = 0; i < 100; i++)
        {
            importer.WritePdf($"import/Invoices/p{i}.pdf");
            importer.Write($"import/Invoices/p{i}.xml", InvoiceXml);
        }

        await importer.RunCycleUntil(() => importer.Log.Contains("Next run in 599 minutes"));

        Assert.Equal(100, importer.WorkItems().Count);
        // 100 pairs of one PDF and one XML each give 200 archived files.
        Assert.Equal(200, Directory.GetFiles(importer.Path("archive/Invoices")).Length);
    }

    [Fact]
    public async Task PairWithABrokenPdfOrAMalformedXml_GoesToTheErrorFolder_WithoutWorkItem()
    {
        var importer = new Importer();
        // A text file with a .pdf extension, paired with a valid sidecar. The next pair has a real
        // PDF and a truncated XML.
        importer.Write("import/Invoices/broken.pdf", "no pdf at all");
        importer.Write("import/Invoices/broken.xml", InvoiceXml);
        importer.WritePdf("import/Invoices/malformed.pdf");
        importer.Write("import/Invoices/malformed.xml", "<IMPORT><PROCESS>");

        await importer.RunCycleUntil(() => new[] { "broken.pdf", "broken.xml", "malformed.pdf", "malformed.xml" }
            .All(f => importer.Exists("error/Invoices/" + f)));

        // Neither pair yields a work item, even though broken.xml itself is well formed.
        Assert.Empty(importer.WorkItems());
    }

    [Fact]
    public async Task PairAtTheRoot_BecomesAWorkItemOfTheProcessAndVersionItsXmlNames_OrGoesToErrorWhenThereIsNone()
    {
        var importer = new Importer();
        importer.WritePdf("import/first.pdf");
        // Process name and version come from the XML, and the lowercase "invoices" is still
        // matched. With no WORKITEM_NAME, the name is expected to be the file's base name,
        // "first".
        importer.Write("import/first.xml", "<IMPORT><PROCESS><PROCESS_NAME>invoices</PROCESS_NAME><PROCESS_VER>1</PROCESS_VER></PROCESS></IMPORT>");
        importer.WritePdf("import/payroll.pdf");
        // A process name the platform does not know sends both files of the pair to error.
        importer.Write("import/payroll.xml", "<IMPORT><PROCESS><PROCESS_NAME>Payroll</PROCESS_NAME></PROCESS></IMPORT>");

        await importer.RunCycleUntil(() => importer.Exists("archive/first.pdf") && importer.Exists("archive/first.xml")
            && importer.Exists("error/payroll.pdf") && importer.Exists("error/payroll.xml"));

        var workItem = Assert.Single(importer.WorkItems());
        Assert.Equal(("first", 1), (workItem.WorkItemName, workItem.ProcessId));
    }

    [Fact]
    public async Task ProcessXml_SuppliesDefaultsThatThePairsXmlOverrides_AndAPdfNamedAfterTheProcessIsRefused()
    {
        var importer = new Importer();
        // An XML named after the folder holds defaults for the folder's pairs. A PDF of that same
        // name is refused and goes to error.
        importer.Write("import/Invoices/Invoices.xml", "<IMPORT><FOLDER><CustomerName>ACME</CustomerName><Approved>false</Approved></FOLDER></IMPORT>");
        importer.WritePdf("import/Invoices/Invoices.pdf");
        importer.WritePdf("import/Invoices/inv2.pdf");
        importer.Write("import/Invoices/inv2.xml", "<IMPORT><FOLDER><Approved>true</Approved></FOLDER></IMPORT>");

        await importer.RunCycleUntil(() => importer.Exists("archive/Invoices/inv2.pdf") && importer.Exists("archive/Invoices/inv2.xml"));

        Assert.True(importer.Exists("error/Invoices/Invoices.pdf"));
        var workItem = Assert.Single(importer.WorkItems());
        // CustomerName comes from the defaults, while Approved takes the pair's "true" over the
        // default "false".
        Assert.Equal(new[] { ("CustomerName", "ACME"), ("Approved", "true") },
            workItem.FolderFields.Select(f => (f.FolderFieldName, f.FolderFieldValue)));
    }

    [Fact]
    public async Task WorkItemFolderWithDone_BecomesOneWorkItemOfAllItsDocuments_WithAnErrorReportOfTheFilesThatFailed()
    {
        var importer = new Importer();
        // An empty done.txt marks the work item folder as ready to import.
        importer.Write("import/Invoices/WI-1/done.txt", string.Empty);
        // The XML named after the folder supplies folder fields and the cabinet for its documents.
        importer.Write("import/Invoices/WI-1/WI-1.xml", "<IMPORT><FOLDER><CustomerNo>777</CustomerNo></FOLDER><DOCUMENT><DOC_CABINET>Invoice</DOC_CABINET></DOCUMENT></IMPORT>");
        foreach (var name in new[] { "a", "b", "c" })
            importer.WritePdf($"import/Invoices/WI-1/{name}.pdf");
        // A non-document file goes to error on its own while the rest of the folder is archived.
        importer.Write("import/Invoices/WI-1/notes.exe", "binary");

        await importer.RunCycleUntil(() => importer.Exists("archive/Invoices/WI-1"));

        Assert.True(importer.Exists("error/Invoices/WI-1/notes.exe"));
        Assert.True(importer.Exists("archive/Invoices/WI-1/a.pdf"));
        // The done.txt marker is not archived with the other files.
        Assert.False(importer.Exists("archive/Invoices/WI-1/done.txt"));
        var workItem = Assert.Single(importer.WorkItems());
        Assert.Equal(("WI-1", 2), (workItem.WorkItemName, workItem.ProcessId));
        Assert.Equal(("CustomerNo", "777"), (workItem.FolderFields.Single().FolderFieldName, workItem.FolderFields.Single().FolderFieldValue));
        // Leaves out the error report. The three PDFs get DisplayOrder 1 to 3, but names are
        // compared only after sorting, so no pairing of name to order is required.
        var documents = workItem.Documents.Where(d => d.DocumentName != "ErrorReport.pdf").OrderBy(d => d.DisplayOrder).ToList();
        Assert.Equal(new[] { 1, 2, 3 }, documents.Select(d => d.DisplayOrder));
        Assert.Equal(new[] { "a.pdf", "b.pdf", "c.pdf" }, documents.Select(d => d.DocumentName).Order());
        Assert.All(documents, d => Assert.Equal(2, d.DocumentTemplateId));
        var report = workItem.Documents.Single(d => d.DocumentName == "ErrorReport.pdf");
        // The error report sits at order 0 under template 1, "DefaultTemplate".
        Assert.Equal((0, 1, "DefaultTemplate"), (report.DisplayOrder, report.DocumentTemplateId, report.DocumentTemplateName));
    }

    [Fact]
    public async Task WorkItemFolder_WaitsForDone_AndGoesToErrorWhenItsProcessIsUnknown()
    {
        var importer = new Importer();
        // WI-2 has no done.txt, so it must still be in import after the cycle that sends WI-3 to
        // error.
        importer.WritePdf("import/Invoices/WI-2/a.pdf");
        importer.Write("import/Invoices/WI-3/done.txt", string.Empty);
        importer.Write("import/Invoices/WI-3/WI-3.xml", "<IMPORT><PROCESS><PROCESS_NAME>Payroll</PROCESS_NAME></PROCESS></IMPORT>");
        importer.WritePdf("import/Invoices/WI-3/a.pdf");

        await importer.RunCycleUntil(() => importer.Exists("error/Invoices/WI-3/a.pdf"));

        Assert.True(importer.Exists("import/Invoices/WI-2/a.pdf"));
        Assert.Empty(importer.WorkItems());
    }

    [Fact]
    public async Task WorkItemFolder_GoesToErrorWithItsFiles_WhenNoDocumentIsValid_OrTheWorkItemIsNotCreated()
    {
        var importer = new Importer();
        importer.Write("import/Invoices/WI-4/done.txt", string.Empty);
        // The folder's only document is not a real PDF, so the whole folder goes to error.
        importer.Write("import/Invoices/WI-4/a.pdf", "no pdf at all");

        await importer.RunCycleUntil(() => !importer.Exists("import/Invoices/WI-4"));

        Assert.True(importer.Exists("error/Invoices/WI-4/a.pdf"));

        var refused = new Importer();
        // With this outbox file written, a folder holding a valid PDF is expected in error rather
        // than archive.
        refused.Write("outbox", "the platform is down");
        refused.Write("import/Invoices/WI-5/done.txt", string.Empty);
        refused.WritePdf("import/Invoices/WI-5/a.pdf");

        await refused.RunCycleUntil(() => !refused.Exists("import/Invoices/WI-5"));

        Assert.False(refused.Exists("archive/Invoices/WI-5"));
        Assert.True(refused.Exists("error/Invoices/WI-5/a.pdf"));
        // Exactly one directory under error/Invoices, and no move failure in the log, when WI-5
        // goes to error.
        Assert.Single(Directory.GetDirectories(refused.Path("error/Invoices")));
        Assert.DoesNotContain("Failed to move file", refused.Log);

        var refusedPair = new Importer();
        refusedPair.Write("outbox", "the platform is down");
        // A 40 by 40 image paired with the helper's document XML, in a setup with the same outbox
        // file.
        refusedPair.WriteImage("import/Invoices/scan.png", 40, 40);
        refusedPair.Write("import/Invoices/scan.xml", Importer.DocumentXml);

        await refusedPair.RunCycleUntil(() => refusedPair.Exists("error/Invoices/scan.png") && refusedPair.Exists("error/Invoices/scan.xml"));

        // Only the original image and XML reach error; no scan.pdf is left there.
        Assert.False(refusedPair.Exists("error/Invoices/scan.pdf"));
    }

    [Fact]
    public async Task ProcessFolderThatIsNoPlatformProcess_GoesToTheErrorFolder()
    {
        var importer = new Importer();
        importer.WritePdf("import/Payroll/p.pdf");

        await importer.RunCycleUntil(() => importer.Exists("error/Payroll/p.pdf"));

        // The emptied import/Payroll folder itself is removed once its file is moved.
        Assert.False(importer.Exists("import/Payroll"));
    }
}
