using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORBENO.Core.Models.Request;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORBENO.Importer.Worker.Tests;

/// <summary>
/// The importer as Program composes it, over folders of its own. A started host is left to run: the import folder's own
/// ProcessingFolderFiles goes on after a cycle (not awaited), so removing its folders could break it midway.
/// Each test run starts by removing the folders of the run before.
/// </summary>
public sealed class Importer
{
    /// <summary>
    /// Every instance shares this root. CaptureConsole deletes it once per test run, before any
    /// instance makes its folder.
    /// </summary>
    private static readonly string RunRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "importer-tests");
    private static readonly StringWriter Captured = new();
    /// <summary>
    /// This must stay below RunRoot and Captured. Static fields initialize in text order, and
    /// CaptureConsole reads both.
    /// </summary>
    private static readonly TextWriter ConsoleOut = CaptureConsole();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>An import XML that names the Invoice cabinet and nothing else.</summary>
    public const string DocumentXml = "<IMPORT><DOCUMENT><DOC_CABINET>Invoice</DOC_CABINET></DOCUMENT></IMPORT>";

    /// <summary>
    /// Eight hex characters of a new GUID give each instance its own folder under RunRoot.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(System.IO.Path.Combine(RunRoot, Guid.NewGuid().ToString("N")[..8])).FullName;
    private readonly int _logStart;
    private readonly IHost _host;

    public Importer(params string[] settings)
    {
        // A 600-minute pause keeps the host to one cycle per test. The settings come last, so a
        // key repeated there wins.
        _host = Program.CreateHost([
            $"--GeneralImportSettings:ImportDirs={Path("import")}",
            $"--GeneralImportSettings:CopyLocation={Path("archive")}",
            $"--GeneralImportSettings:CopyErrorLocation={Path("error")}",
            "--GeneralImportSettings:PauseTimeMinutes=600",
            $"--Platform:WorkItemsDir={Path("outbox")}",
            .. settings
        ]);
        // Console output from before this point is left out of Log, including output from earlier
        // instances.
        _logStart = Log.Length;
    }

    /// <summary>What the importer logged since it was made.</summary>
    public string Log
    {
        get
        {
            // The synchronized writer locks on itself, so holding this lock keeps writes out while
            // the buffer is copied.
            lock (ConsoleOut)
                return Captured.ToString()[_logStart..];
        }
    }

    public string Path(string relativePath) => System.IO.Path.Combine(_root, relativePath);

    public bool Exists(string relativePath) => File.Exists(Path(relativePath)) || Directory.Exists(Path(relativePath));

    public T Get<T>() where T : notnull => _host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public string Write(string relativePath, string content)
    {
        var path = Path(relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public string WritePdf(string relativePath, string? password = null)
    {
        // Writing empty content first creates the folders; Save then overwrites the file.
        var path = Write(relativePath, string.Empty);
        using var document = new PdfSharpCore.Pdf.PdfDocument();
        document.AddPage();
        if (password is not null)
            document.SecuritySettings.UserPassword = password;
        document.Save(path);
        return path;
    }

    public void WriteImage(string relativePath, int width, int height)
    {
        using var image = new Image<Rgba32>(width, height, Color.SteelBlue);
        image.Save(Write(relativePath, string.Empty));
    }

    public void CopySample(string sample, string relativePath) =>
        File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "Samples", sample), Write(relativePath, string.Empty), true);

    /// <summary>Starts the host, whose first import cycle runs at once, and waits until the condition holds.</summary>
    public async Task RunCycleUntil(Func<bool> condition)
    {
        await _host.StartAsync();
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(90))
                throw new TimeoutException("The import cycle did not reach the expected state. Log:\n" + Log);
            await Task.Delay(100);
        }
    }

    /// <summary>The work items the platform stand-in was asked to create, each by the importer's user.</summary>
    public List<CreateWorkItemRequest> WorkItems()
    {
        // No outbox folder means no work item has been requested yet.
        if (!Directory.Exists(Path("outbox")))
            return new();
        // The files are sorted by name, so the order does not depend on the file system.
        var workItems = Directory.GetFiles(Path("outbox")).Order()
            .Select(f => JsonSerializer.Deserialize<WorkItemFile>(File.ReadAllText(f), Json)!).ToList();
        Assert.All(workItems, w => Assert.Equal("pdadmin", w.UserName));
        return workItems.Select(w => w.Request).ToList();
    }

    public static PdfSharpCore.Pdf.PdfDocument OpenPdf(string base64) =>
        PdfSharpCore.Pdf.IO.PdfReader.Open(new MemoryStream(Convert.FromBase64String(base64)), PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);

    /// <summary>The text of a PDF, read by poppler's pdftotext.</summary>
    public string PdfText(string base64)
    {
        var path = Path($"{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, Convert.FromBase64String(base64));
        // This needs pdftotext on the PATH; "-" sends the text to standard output.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", [path, "-"]) { RedirectStandardOutput = true })!;
        // Reading the output before WaitForExit keeps a full pipe from stalling the process.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    private static TextWriter CaptureConsole()
    {
        if (Directory.Exists(RunRoot))
            Directory.Delete(RunRoot, true);

        var writer = TextWriter.Synchronized(Captured);
        Console.SetOut(writer);
        return writer;
    }

    private sealed record WorkItemFile(string UserName, CreateWorkItemRequest Request);
}
