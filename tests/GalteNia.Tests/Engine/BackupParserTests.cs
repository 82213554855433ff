using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using GalteNia.Core.Abstractions;
using GalteNia.Engine.Backups;
using GalteNia.Engine.Dumps;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

public class BackupParserTests
{
    /// <summary>
    /// Every registered parser, in registration order. Tests pick the first one that accepts a
    /// file, so which parser wins depends on this order.
    /// </summary>
    private static readonly IReadOnlyList<IBackupParser> Parsers = EngineServices.Build().GetServices<IBackupParser>().ToList();

    /// <summary>Lists the backup with the parser the program picks for it, then extracts the named file.</summary>
    private static async Task<(string Parser, List<string> Paths, string Extracted)> ListAndExtract(string backup, string wanted)
    {
        // This picks a parser the same way the program does. The type name is returned so each
        // test can check which parser was chosen. It throws if no parser accepts the file.
        var parser = Parsers.First(p => p.CanParse(backup));
        var listed = await parser.EnumerateAsync(backup);
        Assert.True(listed.IsSuccess, listed.Error);
        // Exactly one listed entry must end with the wanted name. Matching only the end keeps the
        // tests free of each parser's path prefix.
        var entry = listed.Value.Single(e => e.LogicalPath.EndsWith(wanted));
        // The "out" folder is not created here, so the extraction has to create the folder it
        // writes into.
        var output = Path.Combine(EngineServices.TempDir(), "out", Path.GetFileName(wanted));
        var extracted = await parser.ExtractEntryAsync(backup, entry, output);
        Assert.True(extracted.IsSuccess, extracted.Error);
        return (parser.GetType().Name, listed.Value.Select(e => e.LogicalPath).ToList(), File.ReadAllText(output));
    }

    /// <summary>A folder holding the given files, for tar and zip to pack.</summary>
    private static string Tree(params (string Path, string Text)[] files)
    {
        var root = EngineServices.TempDir();
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    private static byte[] Tar(string folder)
    {
        using var ms = new MemoryStream();
        // Without the base directory, entry names start at the tree's root, as in
        // "apps/com.example.notes/_manifest" checked below.
        TarFile.CreateFromDirectory(folder, ms, includeBaseDirectory: false);
        return ms.ToArray();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnAndroidBackupIsListedAndExtracted(bool compressed)
    {
        var tar = Tar(Tree(("apps/com.example.notes/db/notes.db", "note rows"), ("apps/com.example.notes/_manifest", "manifest")));
        var ab = Path.Combine(EngineServices.TempDir(), "phone.ab");
        using (var fs = File.Create(ab))
        {
            // The header is four lines: the magic text, version 5, the compression flag and the
            // encryption name "none". The tar follows directly after it.
            fs.Write(Encoding.ASCII.GetBytes($"ANDROID BACKUP\n5\n{(compressed ? 1 : 0)}\nnone\n"));
            // leaveOpen lets the outer using close the file. The ZLibStream is disposed first, so
            // its compressed tail is flushed before the file closes.
            if (compressed)
                using (var z = new ZLibStream(fs, CompressionLevel.Fastest, leaveOpen: true)) z.Write(tar);
            else
                fs.Write(tar);
        }

        var (parser, paths, text) = await ListAndExtract(ab, "notes.db");
        Assert.Equal(nameof(AndroidAbParser), parser);
        Assert.Contains("apps/com.example.notes/_manifest", paths);
        Assert.Equal("note rows", text);
    }

    [Fact]
    public async Task ABlackBerry10BackupIsListedThroughItsInnerTar()
    {
        var inner = Tree(("Databases/messages.db", "hub rows"));
        var outer = Path.Combine(EngineServices.TempDir(), "outer");
        Directory.CreateDirectory(outer);
        // The outer tar holds only Databases.tar, so messages.db can be reached only by opening
        // the inner tar.
        File.WriteAllBytes(Path.Combine(outer, "Databases.tar"), Tar(inner));
        var bbb = Path.Combine(EngineServices.TempDir(), "q10.bbb");
        File.WriteAllBytes(bbb, Tar(outer));

        var (parser, _, text) = await ListAndExtract(bbb, "messages.db");
        Assert.Equal(nameof(BlackBerry10BackupParser), parser);
        Assert.Equal("hub rows", text);
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("tar")]
    [InlineData("tar.gz")]
    [InlineData("img")]
    [InlineData("folder")]
    public async Task APhoneDumpIsListedInItsAndroidLayoutAndExtracted(string kind)
    {
        var root = Tree(("data/com.whatsapp/databases/msgstore.db", "chat rows"), ("media/0/DCIM/Camera/a.jpg", "jpeg bytes"));
        var dump = Path.Combine(EngineServices.TempDir(), "dump." + kind);
        switch (kind)
        {
            case "zip": ZipFile.CreateFromDirectory(root, dump); break;
            case "tar": File.WriteAllBytes(dump, Tar(root)); break;
            case "tar.gz":
                using (var fs = File.Create(dump))
                using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                    gz.Write(Tar(root));
                break;
            // This needs mkfs.ext4 on the machine. The -d option fills an 8M image with the tree,
            // and -F lets it format a plain file.
            case "img": EngineServices.Run("mkfs.ext4", "-q", "-F", "-d", root, dump, "8M"); break;
            // The folder case hands the unpacked tree itself to the parser.
            default: dump = root; break;
        }

        var inspected = FileSystemDumpParser.Inspect(dump);
        Assert.True(inspected.IsSuccess, inspected.Error);
        // Every container kind must show the same two files and be recognised as Android.
        Assert.Equal((DumpPlatform.Android, 2), (inspected.Value.Layout.Platform, inspected.Value.Files));
        var (parser, _, text) = await ListAndExtract(dump, "msgstore.db");
        Assert.Equal(nameof(FileSystemDumpParser), parser);
        Assert.Equal("chat rows", text);
    }
}
