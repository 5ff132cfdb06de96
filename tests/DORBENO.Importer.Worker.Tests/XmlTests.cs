/*
 * Unit tests that resolve IXmlParser and IXmlValidator from the Importer helper and run them on
 * small XML files the helper writes. Parser tests check how sections merge into an existing
 * dictionary and what comes back for an unreadable file. The validator theory maps file content
 * and level name to the expected result.
 */
using DORBENO.Importer.Abstractions.Interfaces;

namespace DORBENO.Importer.Worker.Tests;

public class XmlTests
{
    [Fact]
    public void Parser_AddsTheFilesSections_KeepsValuesAlreadyThereUnlessToldToOverwrite_AndLeavesItsInputUnchanged()
    {
        var importer = new Importer();
        var parser = importer.Get<IXmlParser>();
        var path = importer.Write("data.xml", """
            <IMPORT>
              <process><PROCESS_NAME> Contracts </PROCESS_NAME><WORKITEM_NAME>W-7</WORKITEM_NAME></process>
              <FOLDER><CustomerNo>42</CustomerNo></FOLDER>
            </IMPORT>
            """);
        // The caller's dictionary already has PROCESS_NAME, so merge and overwrite behaviour can
        // be told apart.
        var input = new Dictionary<string, Dictionary<string, string>> { ["PROCESS"] = new() { ["PROCESS_NAME"] = "Invoices" } };

        var kept = parser.ParseAndUpdateXml(path, input);
        var overwritten = parser.ParseAndUpdateXml(path, input, true);

        // Without overwrite, "Invoices" stays, while WORKITEM_NAME and the whole FOLDER section
        // are added. The file's lowercase "process" is still merged into "PROCESS".
        Assert.Equal(("Invoices", "W-7", "42"), (kept["PROCESS"]["PROCESS_NAME"], kept["PROCESS"]["WORKITEM_NAME"], kept["FOLDER"]["CustomerNo"]));
        // With overwrite, the padded " Contracts " arrives trimmed.
        Assert.Equal("Contracts", overwritten["PROCESS"]["PROCESS_NAME"]);
        // Both calls leave the caller's dictionary with its single original entry.
        Assert.Equal("Invoices", Assert.Single(Assert.Single(input).Value).Value);
    }

    [Fact]
    public void Parser_GivesBackItsInputForAFileItCannotRead()
    {
        var importer = new Importer();
        var input = new Dictionary<string, Dictionary<string, string>> { ["FOLDER"] = new() { ["CustomerNo"] = "42" } };

        // A truncated XML cannot be read, so the result keeps the input's one entry and the
        // failure is logged.
        var result = importer.Get<IXmlParser>().ParseAndUpdateXml(importer.Write("bad.xml", "<IMPORT><FOLDER>"), input, true);

        Assert.Equal("42", Assert.Single(Assert.Single(result).Value).Value);
        Assert.Contains("Failed to read XML file", importer.Log);
    }

    [Theory]
    [InlineData("<IMPORT><PROCESS/><NOTES/></IMPORT>", "Required", true)]
    [InlineData("<IMPORT><PROCESS/><NOTES/></IMPORT>", "Strict", false)]
    [InlineData("<IMPORT><process/><FOLDER/><DOCUMENT/></IMPORT>", "Strict", true)]
    [InlineData("<IMPORT/>", "Required", false)]
    [InlineData("<IMPORT><PROCESS>", "Required", false)]
    [InlineData(null, "Required", false)]
    public void Validator_ChecksTheFileAgainstTheLevel(string? content, string level, bool valid)
    {
        var importer = new Importer();
        // Null content gives a path with no file written, to test a missing file.
        var path = content is null ? importer.Path("missing.xml") : importer.Write("data.xml", content);

        Assert.Equal(valid, importer.Get<IXmlValidator>().ValidateXml(path, level));
    }
}
