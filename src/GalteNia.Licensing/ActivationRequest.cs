using System.Text;
using System.Text.Json.Serialization;
using GalteNia.Core.Common;

namespace GalteNia.Licensing;

/// <summary>
/// The file a customer sends to ask for activation instead of reading a
/// machine code aloud: the license key, the machine code and the machine
/// identifiers it is computed from.
///
/// The file travels over ordinary channels, so it is checksummed against
/// accidents and alteration rather than signed.
/// </summary>
public sealed class ActivationRequest
{
    public const string FormatName = "galtenia-activation-request";
    public const string FileExtension = ".mrreq";

    public string Format { get; init; } = FormatName;
    public int Version { get; init; } = 1;
    public string Product { get; init; } = LicenseFormat.Product;

    public required string LicenseKey { get; init; }
    public required string MachineCode { get; init; }
    public required Dictionary<string, string> Machine { get; init; }

    public string AppVersion { get; init; } = "";
    public string ComputerName { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>sha256 over every other field (compact JSON); file integrity.</summary>
    public string Checksum { get; set; } = "";

    /// <summary>The exact bytes that go into the file. The checksum is taken
    /// over the same fields with it blank, so an edit anywhere is noticed.</summary>
    public string ToFileText()
    {
        // The checksum is cleared before hashing, so the value being computed never feeds into its
        // own input.
        Checksum = "";
        // The checksum is taken over the compact form, while the file is written indented; Parse
        // re-serializes the compact form to compare.
        Checksum = Sum(System.Text.Json.JsonSerializer.Serialize(this, LicenseFormat.Json));
        return System.Text.Json.JsonSerializer.Serialize(this, LicenseFormat.JsonIndented);
    }

    /// <param name="text">The file's contents.</param>
    public static Result<ActivationRequest> Parse(string text)
    {
        // A request is a small note from a customer; refusing anything large up
        // front keeps the parser from ever decoding an arbitrarily big "file".
        if (text.Length > 64 * 1024)
            return Result.Fail<ActivationRequest>("not an activation request (file too large)");
        ActivationRequest? request;
        try { request = System.Text.Json.JsonSerializer.Deserialize<ActivationRequest>(text, LicenseFormat.Json); }
        catch (System.Text.Json.JsonException ex) { return Result.Fail<ActivationRequest>("not an activation request (" + ex.Message + ")"); }

        // A null result (the literal "null") also fails this check, so the later lines can rely on
        // a non-null request.
        if (request?.Format != FormatName)
            return Result.Fail<ActivationRequest>("not an activation request");
        if (request.Version != 1)
            return Result.Fail<ActivationRequest>($"unsupported activation request version {request.Version}");
        if (request.Product != LicenseFormat.Product)
            return Result.Fail<ActivationRequest>($"request is for another product ({request.Product})");

        var recorded = request.Checksum;
        // The parsed request is re-serialized with the checksum cleared, so an edit to any field,
        // or a field the serializer drops, changes the sum.
        request.Checksum = "";
        if (!string.Equals(Sum(System.Text.Json.JsonSerializer.Serialize(request, LicenseFormat.Json)),
                           recorded, StringComparison.OrdinalIgnoreCase))
            return Result.Fail<ActivationRequest>("the request file was changed or damaged (checksum mismatch)");
        request.Checksum = recorded;

        if (GalteNia.Licensing.LicenseKey.Normalize(request.LicenseKey) is null)
            return Result.Fail<ActivationRequest>("the request holds no valid license key");
        // The machine code must be the one computed from the listed
        // identifiers; otherwise the request is refused rather than shown.
        if (request.Machine.Count == 0 || request.Machine.Count > 16
            || request.Machine.Values.Any(v => v.Length != 32 || !v.All(char.IsAsciiHexDigit)))
            return Result.Fail<ActivationRequest>("the request holds no valid machine identifiers");
        // The code is recomputed from the identifiers rather than trusted as sent.
        if (MachineIdentity.ComputeCode(request.Machine) != request.MachineCode)
            return Result.Fail<ActivationRequest>("the machine code does not belong to the identifiers in the request");
        return Result.Ok(request);
    }

    static string Sum(string json)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
}
