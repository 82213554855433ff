using System.IO.Compression;
using GalteNia.Engine.Preview;

namespace GalteNia.Tests.Engine;

public class DocumentTextTests
{
    [Fact]
    public void ADocxIsReadAsItsParagraphs()
    {
        var docx = Path.Combine(EngineServices.TempDir(), "letter.docx");
        // Only word/document.xml is written, with no content types or relationships, so that part
        // alone must be enough to extract the text.
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Dear Sam,</w:t></w:r></w:p><w:p><w:r><w:t>the keys are </w:t></w:r><w:r><w:t>under the mat.</w:t></w:r></w:p></w:body></w:document>""");

        var text = DocumentText.Extract(docx);

        Assert.True(text.IsSuccess, text.Error);
        // Splitting drops blank lines and surrounding whitespace, so only paragraph order and
        // content are compared.
        Assert.Equal(["Dear Sam,", "the keys are under the mat."], text.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public void AnOdsSheetKeepsEachRowOnOneLineWithItsEmptyCells()
    {
        var ods = Path.Combine(EngineServices.TempDir(), "costs.ods");
        using (var zip = ZipFile.Open(ods, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            w.Write("""<office:document-content xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"><office:body><office:spreadsheet><table:table table:name="Costs"><table:table-row><table:table-cell><text:p>Rent</text:p></table:table-cell><table:table-cell/><table:table-cell><text:p>900</text:p></table:table-cell></table:table-row></table:table></office:spreadsheet></office:body></office:document-content>""");

        var text = DocumentText.Extract(ods);

        Assert.True(text.IsSuccess, text.Error);
        // Other lines, such as the sheet name, may also appear, so only the presence of the row's
        // own line is checked.
        Assert.Contains("Rent\t\t900", text.Value.Split('\n', StringSplitOptions.TrimEntries));
    }
}
