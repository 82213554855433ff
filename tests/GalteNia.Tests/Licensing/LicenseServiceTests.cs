using GalteNia.Core.Abstractions;
using GalteNia.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Licensing;

public class LicenseServiceTests
{
    /// <summary>
    /// A fresh container each call, so every caller gets its own service with no current license.
    /// </summary>
    internal static ILicenseService Licenses() => new ServiceCollection().AddLogging().AddGalteNiaLicensing()
        .BuildServiceProvider().GetRequiredService<ILicenseService>();

    [Fact]
    public void ActivationRequestIsWrittenAndReadBack()
    {
        var licenses = Licenses();
        var file = Path.Combine(Directory.CreateTempSubdirectory("gn-lic-").FullName, "a" + ActivationRequest.FileExtension);
        // Lower case and spaces in the key are accepted; the parsed request holds the upper-case,
        // dash-separated form.
        File.WriteAllText(file, licenses.CreateActivationRequest("mrp-abcde fghjk-lmnpq rstuv", "2.4.1").Value);

        var read = ActivationRequest.Parse(File.ReadAllText(file));

        Assert.True(read.IsSuccess, read.Error);
        Assert.Equal("MRP-ABCDE-FGHJK-LMNPQ-RSTUV", read.Value.LicenseKey);
        Assert.Equal(licenses.MachineCode, read.Value.MachineCode);
    }

    [Fact]
    public void ChangedRequestOrForeignMachineCodeIsRefused()
    {
        var text = Licenses().CreateActivationRequest("MRP-ABCDE-FGHJK-LMNPQ-RSTUV", "2.4.1").Value;
        // Any edit to the request text, even just the version, must fail the checksum.
        var edited = ActivationRequest.Parse(text.Replace("2.4.1", "9.9.9"));
        Assert.Contains("checksum", edited.Error);

        var original = ActivationRequest.Parse(text).Value;
        // A request rebuilt through ToFileText passes as text, so the refusal here comes from the
        // machine code check alone.
        var foreign = new ActivationRequest
        {
            LicenseKey = original.LicenseKey,
            MachineCode = "AAAAA-AAAAA-AAAAA-AAAAA",
            Machine = original.Machine,
        }.ToFileText();
        Assert.Contains("machine code does not belong", ActivationRequest.Parse(foreign).Error);
    }

    [Fact]
    public void LicenseIsRefusedForWantOfATrustedKeyAndDamagedTextsGiveTheirOwnErrors()
    {
        var licenses = Licenses();
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new LicensePayloadV2
        {
            LicenseId = "L-1", LicensedTo = "Test", KeyHash = "", MachineCode = licenses.MachineCode, Machine = [],
        });
        // A well-formed armored license carrying a 64-byte zero signature, used to test refusal
        // without a trusted public key.
        var armored = LicenseFormat.Armor(Base64Url.Encode(payload) + "." + Base64Url.Encode(new byte[64]),
            new LicensePayloadV2 { LicenseId = "L-1", LicensedTo = "Test", KeyHash = "", MachineCode = "", Machine = [] });

        var unkeyed = licenses.Validate(armored);
        // Removing the end marker must give "damaged", not the public-key error.
        var damaged = licenses.Validate(armored.Replace(LicenseFormat.End, ""));
        var foreign = licenses.Validate("Dear support, please send me a license for my computer.");

        Assert.Contains("public key", unkeyed.Error);
        Assert.Contains("damaged", damaged.Error);
        Assert.Contains("not a GalteNia Pro license", foreign.Error);
        // None of the refused texts may become the current license.
        Assert.Null(licenses.Current);
    }
}
