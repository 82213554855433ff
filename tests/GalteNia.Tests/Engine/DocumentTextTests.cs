using System.IO.Compression;
using GalteNia.Engine.Preview;

namespace GalteNia.Tests.Engine;

public class DocumentTextTests
{
    [Fact]
    public void ADocxIsReadAsItsParagraphs()
    {
        var docx = Path.Combine(EngineServices.TempDir(), "letter.docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Dear Sam,</w:t></w:r></w:p><w:p><w:r><w:t>the keys are </w:t></w:r><w:r><w:t>under the mat.</w:t></w:r></w:p></w:body></w:document>""");

        var text = DocumentText.Extract(docx);

        Assert.True(text.IsSuccess, text.Error);
        Assert.Equal(["Dear Sam,", "the keys are under the mat."], text.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
