namespace GalteNia.Licensing;

/// <summary>
/// What a customer purchased: the entitlement, without any machine identity and
/// without any signature.
/// </summary>
public sealed class LicenseGrant
{
    /// <summary>
    /// This carries no key hash or machine data, so it cannot verify anything on its own.
    /// </summary>
    public required string LicenseId { get; init; }
    public required string LicensedTo { get; init; }
    public string? Email { get; init; }
    public string Edition { get; init; } = "Pro";
    public string[] Features { get; init; } = [];
    public DateTimeOffset IssuedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>Permanence level (<see cref="LicensePayloadV2.MinMatch"/>), if any.</summary>
    public int? MinMatch { get; init; }
}
