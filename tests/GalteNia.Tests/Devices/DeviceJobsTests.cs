/*
 * Runs device jobs through the service provider that `PhoneFolders` builds, with each phone set up
 * as folders and files on disk. Each test declares one or more phones, resolves the app's own
 * services, and checks what the discovery, session, backup, imaging, pairing and companion-agent
 * code produces. Tests belong to the "phones" collection, so none runs alongside another that
 * changes PATH or the phone setup. Temp folders made here are not removed.
 */
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Devices;
using GalteNia.Devices.Adb;
using GalteNia.Devices.Agent;
using GalteNia.Devices.Ios;
using GalteNia.Devices.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Devices;

/// <summary>Device jobs through the services the App builds, against the phone stand-ins in stubs/.</summary>
[Collection("phones")]
public class DeviceJobsTests
{
    /// <summary>
    /// Package name of the companion agent. It is used for the APK, the permission grants, the
    /// export folder and the installed-packages line, so those four must agree.
    /// </summary>
    private const string Agent = "in.dravovia.galtenia.companion";

    [Fact]
    public async Task DiscoveryListsPhonesWithIdentityAndLiveStats()
    {
        var phones = new PhoneFolders();
        // MemTotal is 7864320 kB, which is 7680 MB, or exactly 7.5 GB; that is the "RAM" detail
        // asserted below.
        phones.Android("R58M12345", model: "Pixel 7", files: new Dictionary<string, string> { ["proc/meminfo"] = "MemTotal:        7864320 kB\n" });
        // A second phone that is listed but unauthorized shows that discovery reports it without
        // failing the whole refresh.
        phones.Android("HT7A1B2C3", state: "unauthorized");
        using var sp = phones.Services();

        var listed = await sp.GetRequiredService<IDeviceMonitor>().RefreshAsync();

        var ready = Assert.Single(listed, d => d.DeviceId == "R58M12345");
        var locked = Assert.Single(listed, d => d.DeviceId == "HT7A1B2C3");
        // The tuple compares five identity fields at once, so a failure shows all of them
        // together.
        Assert.Equal(("Pixel-7", true, "Google", "Pixel 7", "14"), (ready.ModelCode, ready.Capabilities.AdbAuthorized, ready.Manufacturer, ready.Model, ready.OsVersion));
        Assert.Contains(ready.Details, x => x is { Label: "RAM", Value: "7.5 GB" });
        Assert.Contains(ready.Details, x => x.Label == "Battery" && x.Value.StartsWith("39 % · Charging"));
        Assert.False(locked.Capabilities.AdbAuthorized);

        // The live read is checked on its own; its 78 % need not match the 39 % the Details line
        // shows.
        var stats = await sp.GetRequiredService<AdbClient>().ReadLiveStatsAsync("R58M12345");
        // The total is compared in bytes, as 100000000 × 1024.
        Assert.Equal((78, (bool?)true, 100000000L * 1024), (stats.Value.BatteryPercent, stats.Value.Charging, stats.Value.TotalBytes));
    }

    [Fact]
    public async Task AnUnauthorizedPhoneAndMissingToolsGiveTheMessagesTheAppShows()
    {
        var phones = new PhoneFolders();
        phones.Android("HT7A1B2C3", state: "unauthorized");
        using var sp = phones.Services();
        var adb = sp.GetRequiredService<AdbClient>();

        // The phone from the raw device list is taken before identity is filled in, so the error
        // comes from identity lookup, not from listing.
        var identity = await adb.PopulateIdentityAsync((await adb.ListDevicesAsync()).Value.Single());
        var shell = await adb.ShellAsync("HT7A1B2C3", ["getprop"]);
        Assert.Equal("device not authorized for shell", identity.Error);
        Assert.Contains("unauthorized", shell.Error);

        // An empty tools folder and nothing on PATH: no adb and no iPhone tools.
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is emptied before the services are built so the tool search finds nothing outside
        // the given folder.
        Environment.SetEnvironmentVariable("PATH", "");
        // Passing the phone root as the tools folder gives a folder that holds no tools.
        using var bare = phones.Services(phones.Root);
        ToolLocator tools;
        // The locator is resolved while PATH is still empty; the asserts run after PATH is
        // restored, so they rely on the answers fixed at that point.
        try { tools = bare.GetRequiredService<ToolLocator>(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.False(tools.AdbAvailable);
        Assert.False(tools.IosToolsAvailable);
        // The iPhone client is built by hand from the same empty locator to check the exact
        // message shown when idevice_id.exe is absent.
        var ios = await new AppleDeviceClient(new ProcessRunner(), tools).ListUdidsAsync();
        Assert.Equal("libimobiledevice not installed (idevice_id.exe missing)", ios.Error);
    }

    [Fact]
    public async Task SessionListsPullsPushesWalksAndAnswersQueries()
    {
        var phones = new PhoneFolders();
        phones.Android("R58M12345", files: new Dictionary<string, string>
        {
            ["sdcard/DCIM/Camera/IMG_0001.jpg"] = "\xFF\xD8\xFF photo bytes",
            ["sdcard/Download/notes.txt"] = "call Ana at five",
        });
        // Account data is written outside the phone's `files` map, because it is what
        // `QueryAsync(SystemQuery.Accounts)` reads, not a file on the phone.
        PhoneFolders.Write(Path.Combine(phones.Root, "R58M12345"), "dumpsys/account", "Accounts: 1\n  Account {name=ana@example.com, type=com.google}\n");
        using var sp = phones.Services();
        var device = (await sp.GetRequiredService<IDeviceMonitor>().RefreshAsync()).Single(d => d.DeviceId == "R58M12345");
        await using var session = (await sp.GetRequiredService<IDeviceSessionFactory>().CreateAsync(device)).Value;
        // Initialization must succeed before the listing, pull and push calls below.
        Assert.True((await session.InitializeAsync()).IsSuccess);
        var local = Directory.CreateTempSubdirectory("gn-pull-").FullName;

        var listed = await session.ListDirectoryAsync("/sdcard/DCIM/Camera");
        // `.Single()` also checks that the folder lists nothing else.
        Assert.Equal(("IMG_0001.jpg", "/sdcard/DCIM/Camera/IMG_0001.jpg", false), listed.Value.Select(n => (n.Name, n.FullPath, n.IsDirectory)).Single());

        Assert.True((await session.PullFileAsync("/sdcard/Download/notes.txt", Path.Combine(local, "notes.txt"))).IsSuccess);
        Assert.Equal("call Ana at five", File.ReadAllText(Path.Combine(local, "notes.txt")));

        File.WriteAllText(Path.Combine(local, "back.txt"), "pushed");
        // Pushing is reached through `IWritableDeviceSession`; the check reads the file back from
        // the phone's `fs` folder on disk.
        Assert.True((await ((IWritableDeviceSession)session).PushFileAsync(Path.Combine(local, "back.txt"), "/sdcard/Download/back.txt")).IsSuccess);
        Assert.Equal("pushed", File.ReadAllText(Path.Combine(phones.Root, "R58M12345/fs/sdcard/Download/back.txt")));

        var tree = await ((IBulkFileListing)session).ListTreeAsync("/sdcard");
        // `SizeBytes > 0` checks that the tree listing carries sizes and not only names.
        Assert.Contains(tree.Value, n => n is { FullPath: "/sdcard/DCIM/Camera/IMG_0001.jpg", IsDirectory: false, SizeBytes: > 0 });
        Assert.Contains(tree.Value, n => n is { FullPath: "/sdcard/DCIM", IsDirectory: true });

        var accounts = await ((ISystemRecordSource)session).QueryAsync(SystemQuery.Accounts);
        Assert.Contains("ana@example.com", accounts.Value);
    }

    [Fact]
    public async Task SessionReadsHeadersOfTheChosenKindsOnly()
    {
        var phones = new PhoneFolders();
        var files = new Dictionary<string, string>
        {
            ["sdcard/DCIM/IMG_0001.JPG"] = "JFIFxxxxphoto bytes",
            ["sdcard/Download/blob"] = "abc",
            ["sdcard/Download/notes.txt"] = "call Ana",
            ["sdcard/Download/empty.jpg"] = "",
        };
        // Enough short files with long names that xargs runs head in several batches.
        var many = Enumerable.Range(0, 800).Select(i => $"/sdcard/Pictures/{new string('p', 100)}{i}.jpg").ToList();
        // `path[1..]` drops the leading slash, because file keys are relative to the phone root.
        foreach (var path in many) files[path[1..]] = "abc";
        phones.Android("R58M12345", files: files);
        using var sp = phones.Services();
        var device = (await sp.GetRequiredService<IDeviceMonitor>().RefreshAsync()).Single();
        await using var session = (await sp.GetRequiredService<IDeviceSessionFactory>().CreateAsync(device)).Value;

        // Only names ending in .jpg, in any case, or with no extension are probed, and at most 8
        // bytes are read from each.
        var heads = await ((IFileHeaderProbe)session).ReadHeadersAsync("/sdcard", [".jpg"], 8);

        // "JFIFxxxxphoto bytes" is cut to its first 8 bytes, "JFIFxxxx". "abc" is shorter than 8
        // and comes back whole. notes.txt is left out by its extension, and empty.jpg is left out
        // because it yields no bytes. All 800 batch files must be present, so no batch is lost.
        Assert.Equal(many.Select(p => p + "=abc").Append("/sdcard/DCIM/IMG_0001.JPG=JFIFxxxx").Append("/sdcard/Download/blob=abc").Order(),
            heads.Value.Select(h => h.Key + "=" + System.Text.Encoding.ASCII.GetString(h.Value)).Order());
    }

    [Fact]
    public async Task RootedPhoneDataPartitionIsCopiedAndTheImageChecks()
    {
        var phones = new PhoneFolders();
        var phone = phones.Android("R58M12345", files: new Dictionary<string, string>
        {
            ["proc/mounts"] = "/dev/root / ext4 ro 0 0\n/dev/block/dm-7 /data f2fs rw,lazytime 0 0\n",
            ["dev/block/dm-7"] = string.Concat(Enumerable.Repeat("userdata sector ", 256)),
        });
        // An empty "rooted" marker file makes the phone rooted; the data partition is only
        // reachable that way.
        PhoneFolders.Write(phone, "rooted", "");
        using var sp = phones.Services();
        var device = (await sp.GetRequiredService<IDeviceMonitor>().RefreshAsync()).Single();
        await using var session = (await sp.GetRequiredService<IDeviceSessionFactory>().CreateAsync(device)).Value;
        Assert.True((await session.InitializeAsync()).IsSuccess);
        // Block access is reached through `IRawBlockSource` on the same session.
        var raw = (IRawBlockSource)session;

        var data = await raw.DataBlockDeviceAsync();
        // The /data mount in proc/mounts names dm-7, and its content is "userdata sector " (16
        // bytes) repeated 256 times, which gives 4096.
        Assert.Equal(("/dev/block/dm-7", 4096L), data.Value);
        var image = Path.Combine(Directory.CreateTempSubdirectory("gn-raw-").FullName, "data.img");
        Assert.True((await raw.CopyBlockDeviceAsync(data.Value.Device, image)).IsSuccess);

        // The check of a drive image reads it again against its .sha256 line.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(phone, "fs/dev/block/dm-7"))));
        // The line follows the sha256sum layout: lowercase hex, two spaces, then the file name.
        File.WriteAllText(image + ".sha256", sha.ToLowerInvariant() + "  data.img\n");
        Assert.True(await RawImager.VerifyAsync(image, null, default));
        // `OpenWrite` does not truncate, so this changes only the first byte from 'u' to 'U'. The
        // length stays the same and only the hash can catch the change.
        using (var f = File.OpenWrite(image)) f.WriteByte((byte)'U');
        Assert.False(await RawImager.VerifyAsync(image, null, default));
    }

    [Fact]
    public async Task ProbesGradeThePhoneAndBackupWritesAnAb()
    {
        var phones = new PhoneFolders();
        // Each setting value is chosen to land on a different grade: Ok, Recommended and
        // NotApplicable.
        phones.Android("R58M12345", settings: "development_settings_enabled=1\nstay_on_while_plugged_in=0\npackage_verifier_enable=0\n",
            files: new Dictionary<string, string>
            {
                ["sys/block/mmcblk0/device/life_time"] = "0x0B 0x0B",
                ["proc/last_kmsg"] = "[ 12.3] EXT4-fs error (device dm-0): bad block bitmap\n",
                ["sdcard/DCIM/a.jpg"] = "photo",
            });
        using var sp = phones.Services();
        var adb = sp.GetRequiredService<AdbClient>();

        var settings = (await DeveloperOptionsProbe.ReadAsync(adb, "R58M12345")).Value;
        Assert.Equal(DevSettingState.Ok, settings.Single(s => s.Setting == DevSetting.DeveloperOptions).State);
        Assert.Equal(DevSettingState.Recommended, settings.Single(s => s.Setting == DevSetting.StayAwake).State);
        Assert.Equal(DevSettingState.NotApplicable, settings.Single(s => s.Setting == DevSetting.VerifyAppsOverUsb).State);

        var report = (await DiagnosticsProbe.ReadAsync(adb, "R58M12345")).Value;
        // The life_time values and the EXT4 error line in last_kmsg are what the two expected
        // faults are drawn from.
        Assert.Contains(report.LikelyFaults, f => f.Title == "Storage (flash) is worn out or failing");
        Assert.Contains(report.LikelyFaults, f => f.Title == "/data file-system corruption");
        Assert.Contains(report.Sections.SelectMany(x => x.Items), i => i is { Label: "/data free", Value: "95G" });

        var ab = Path.Combine(Directory.CreateTempSubdirectory("gn-ab-").FullName, "phone.ab");
        Assert.True((await adb.BackupAsync("R58M12345", ab, includeApks: false, includeShared: true)).IsSuccess);
        // Only the file's opening line is checked, not the archive contents.
        Assert.StartsWith("ANDROID BACKUP\n", File.ReadAllText(ab));
    }

    [Fact]
    public async Task WirelessPairingAcceptsOnlyTheAdvertisedCode()
    {
        var phones = new PhoneFolders();
        var p = phones.Android("R58M12345");
        // The wireless file advertises a pairing endpoint, its code, and a separate connect
        // endpoint.
        PhoneFolders.Write(p, "wireless", "name=adb-R58M12345\npair=127.0.0.1:37099\ncode=482913\nconnect=127.0.0.1:41235\nusb=no\n");
        using var sp = phones.Services();
        var adb = sp.GetRequiredService<AdbClient>();

        var services = await adb.MdnsServicesAsync();
        var pairing = services.Single(s => s.Type == AdbClient.PairingService).Endpoint;
        var connect = services.Single(s => s.Type == AdbClient.ConnectService).Endpoint;

        // A wrong code fails, and connecting before a successful pairing fails too.
        Assert.True((await adb.PairAsync(pairing, "000000")).IsFailure);
        Assert.True((await adb.ConnectAsync(connect)).IsFailure);
        Assert.True((await adb.PairAsync(pairing, "482913")).IsSuccess);
        Assert.True((await adb.ConnectAsync(connect)).IsSuccess);
        // An endpoint that was never advertised is refused even after pairing.
        Assert.True((await adb.ConnectAsync("127.0.0.1:5555")).IsFailure);

        // The wireless phone is listed under its connect endpoint, which `IsNetworkSerial`
        // recognizes as a network serial.
        var wifi = Assert.Single(await sp.GetRequiredService<IDeviceMonitor>().RefreshAsync(), d => d.DeviceId == connect);
        Assert.Equal(("Pixel 7", true), (wifi.Model, DeviceMonitor.IsNetworkSerial(wifi.DeviceId)));
    }

    [Fact]
    public async Task IPhoneIsPairedDescribedAndBackedUp()
    {
        var phones = new PhoneFolders();
        const string udid = "00008110-001A2B3C4D5E6F7A";
        var phone = phones.IPhone(udid, new Dictionary<string, string> { ["HomeDomain/Library/SMS/sms.db"] = "sqlite bytes" });
        using var sp = phones.Services();
        var ios = sp.GetRequiredService<AppleDeviceClient>();

        Assert.Equal([udid], (await ios.ListUdidsAsync()).Value);
        // Pairing comes before `DescribeAsync` and `BackupAsync` in this test.
        Assert.True((await ios.PairAsync(udid)).IsSuccess);
        var described = (await ios.DescribeAsync(udid)).Value;
        Assert.Equal(("iPhone14,5", "17.4", "F2LXK0"), (described.ModelCode, described.OsVersion, described.SerialNumber));
        Assert.Contains(described.Details, d => d is { Label: "Battery", Value: "64 % · Charging" });

        var dir = Directory.CreateTempSubdirectory("gn-ios-").FullName;
        Assert.True((await ios.BackupAsync(udid, dir)).IsSuccess);
        // With `Pooling=False`, no pooled connection keeps the Manifest.db file open once `db` is
        // disposed.
        using var db = new SqliteConnection($"Data Source={Path.Combine(dir, udid, "Manifest.db")};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT domain || '/' || relativePath FROM Files";
        // `ExecuteScalar` returns the first row, and it must rebuild the one backed-up path from
        // its domain and relative path.
        Assert.Equal("HomeDomain/Library/SMS/sms.db", cmd.ExecuteScalar());

        // An iPad opens an Apple session as an iPhone does.
        PhoneFolders.Write(phone, "lockdown", "ProductType: iPad13,4\nProductVersion: 17.4\n");
        // The lockdown answer is rewritten after the first describe, so a second call on the same
        // UDID reports the new product type.
        var ipad = (await ios.DescribeAsync(udid)).Value;
        Assert.Equal(MobilePlatform.IPad, ipad.Platform);
        var opened = await sp.GetRequiredService<IDeviceSessionFactory>().CreateAsync(ipad);
        // `opened.Error` is passed as the message, so a failure shows the factory's reason.
        Assert.True(opened.IsSuccess, opened.Error);
        // The opened session is disposed at once; only its creation is under test.
        await opened.Value.DisposeAsync();
    }

    [Fact]
    public async Task CompanionAgentIsDeployedGrantedAndItsExportCollected()
    {
        var phones = new PhoneFolders();
        var phone = phones.Android("R58M12345");
        using var sp = phones.Services();
        var companion = sp.GetRequiredService<ICompanionService>();

        // `DeployAsync` returns the session value that the agent's status file has to carry below.
        var session = await companion.DeployAsync("R58M12345", phones.Apk(Agent, 19));
        Assert.True(session.IsSuccess, session.Error);
        Assert.True(await companion.IsInstalledAsync("R58M12345"));
        // The grants file records each permission given to the package, one entry per line.
        Assert.Contains($"{Agent} android.permission.READ_CONTACTS", File.ReadAllText(Path.Combine(phone, "grants")));

        var export = $"fs/sdcard/Android/data/{Agent}/files/export/";
        PhoneFolders.Write(phone, export + "contacts.json", "[{\"name\":\"Ana\"}]");
        // The status file echoes `session.Value` and reports the contacts category as ok with a
        // count of 1.
        PhoneFolders.Write(phone, export + "agent.json", "{\"agent\":\"MRP-Agent\",\"protocol\":1,\"agentVersion\":\"1.9\",\"session\":\""
            + session.Value + "\",\"state\":\"complete\",\"categories\":{\"contacts\":{\"status\":\"ok\",\"count\":1}}}");
        var status = await companion.WaitForExportAsync("R58M12345", session.Value);
        Assert.Equal(("complete", 1), (status.Value.State, status.Value.Categories["contacts"].Count));

        var local = Directory.CreateTempSubdirectory("gn-agent-").FullName;
        // Collection copies the export folder's files into `local` under the same names.
        Assert.True((await companion.CollectBundleAsync("R58M12345", local)).IsSuccess);
        Assert.Equal("[{\"name\":\"Ana\"}]", File.ReadAllText(Path.Combine(local, "contacts.json")));
    }

    [Fact]
    public async Task AgentHandshakeEndsReadyOrFailsWithoutAPackage()
    {
        var phones = new PhoneFolders();
        var phone = phones.Android("R58M12345");
        using var sp = phones.Services();
        var preparer = new AgentPreparer(new AdbAgentDevice(sp.GetRequiredService<AdbClient>()), AgentPrepTiming.Immediate);

        // An empty package path fails at once with `BadPackage`, before anything is installed.
        var missing = await preparer.PrepareAsync("R58M12345", "", "Google");
        Assert.Equal((AgentPrepPhase.Failed, AgentBlock.BadPackage), (missing.Phase, missing.Block));

        var apk = phones.Apk(Agent, 19);
        // The bundled package is version 19, as passed to `Apk`.
        var ready = await preparer.PrepareAsync("R58M12345", apk, "Google");
        Assert.Equal((AgentPrepPhase.Ready, true), (ready.Phase, ready.InstalledNow));

        // An older agent on the phone is updated with the bundled package.
        PhoneFolders.Write(phone, "packages", Agent + " 12\n");
        var updated = await preparer.PrepareAsync("R58M12345", apk, "Google");
        Assert.Equal((AgentPrepPhase.Ready, true), (updated.Phase, updated.InstalledNow));
    }
}
