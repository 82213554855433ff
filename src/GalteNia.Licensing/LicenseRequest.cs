namespace GalteNia.Licensing;

/// <summary>Everything the issuer puts on a license besides the machine identity.</summary>
public sealed class LicenseRequest
{
    /// <summary>
    /// The identity of the license as written by the issuer; the machine binding comes from
    /// elsewhere.
    /// </summary>
    public required string LicenseId { get; init; }
    public required string LicensedTo { get; init; }
    public string Edition { get; init; } = "Pro";
    public string[] Features { get; init; } = [];
    public DateTimeOffset IssuedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresUtc { get; init; }
}
