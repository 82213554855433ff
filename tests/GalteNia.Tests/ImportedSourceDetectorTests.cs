using GalteNia.Core.Devices;

namespace GalteNia.Tests;

public class ImportedSourceDetectorTests
{
    [Fact]
    public void AndroidBackupHeaderIsDetected()
    {
        var dir = Directory.CreateTempSubdirectory("gn-detect-").FullName;
        var ab = Path.Combine(dir, "phone.ab");
        File.WriteAllText(ab, "ANDROID BACKUP\n5\n1\nnone\n");

        var resolved = ImportedSourceDetector.Resolve(ab);

        Assert.True(resolved.IsSuccess, resolved.Error);
        Assert.Equal(ImportedSourceKind.AndroidBackup, ImportedSourceDetector.ToDevice(ab, resolved.Value.Kind).ImportedKind);
    }
}
