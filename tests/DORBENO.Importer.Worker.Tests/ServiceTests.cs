using System.Text.RegularExpressions;
using DORBENO.Importer.Abstractions.Interfaces;

namespace DORBENO.Importer.Worker.Tests;

public class ServiceTests
{
    [Fact]
    public async Task Start_RunsACycleWithItsCorrelationId_CreatesTheFolders_AndMovesUnsupportedRootFilesToError()
    {
        var importer = new Importer();
        importer.Write("import/setup.exe", "binary");

        await importer.RunCycleUntil(() => importer.Exists("error/setup.exe"));

        Assert.False(importer.Exists("import/setup.exe"));
        Assert.True(importer.Exists("archive"));
        Assert.Contains("FileImportWorker started.", importer.Log);
        // The cycle's id is a 36-character GUID that leads its log lines.
        var cycle = Regex.Match(importer.Log, @"([0-9a-f-]{36}) \w+: Starting import cycle\.");
        Assert.True(cycle.Success);
        Assert.Matches($"{cycle.Groups[1].Value} .*Processing of import directory", importer.Log);

        var fileMover = importer.Get<IFileMover>();
        // Two more moves under the same name must not overwrite, so error ends with three
        // setup*.exe files.
        for (var i = 0; i < 2; i++)
        {
            importer.Write("import/setup.exe", "binary");
            fileMover.MoveInvalidFilesToError(importer.Path("import"));
        }
        Assert.False(importer.Exists("import/setup.exe"));
        Assert.Equal(3, Directory.GetFiles(importer.Path("error"), "setup*.exe").Length);
    }

    [Fact]
    public async Task SettingsCheck_AnAllowedExtensionThatIsNoSupportedExtension_IsNamedInTheCycleLog()
    {
        // Index 19 sets one entry of AllowedExtensions without replacing the lower ones.
        var importer = new Importer("--GeneralImportSettings:AllowedExtensions:19=exe");

        await importer.RunCycleUntil(() => importer.Log.Contains("Invalid extension(s) in config: exe"));
    }

    [Fact]
    public async Task ArchiveCleanup_DeletesFilesOlderThanCopyLife_AndTheFoldersItEmptied()
    {
        var importer = new Importer("--GeneralImportSettings:CopyLife=30");
        var expired = importer.Write("archive/Invoices/old.pdf", "old");
        // 31 days against a CopyLife of 30, so only this file has expired.
        File.SetLastWriteTimeUtc(expired, DateTime.UtcNow.AddDays(-31));
        importer.Write("archive/recent.pdf", "recent");

        await importer.RunCycleUntil(() => !importer.Exists("archive/Invoices"));

        Assert.True(importer.Exists("archive/recent.pdf"));
    }
}
