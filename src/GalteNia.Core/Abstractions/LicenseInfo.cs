/*
 * Validated license fields with an optional expiry; a license without an expiry date never reports
 * itself as expired.
 */
namespace GalteNia.Core.Abstractions;

/// <summary>Validated license content.</summary>
public sealed class LicenseInfo
{
    public required string LicenseId { get; init; }
    public required string LicensedTo { get; init; }
    public string Edition { get; init; } = "Pro";
    public HashSet<string> Features { get; init; } = [];
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }
    public bool IsMachineBound { get; init; }
    public string? MachineCode { get; init; }

    /// <summary>Masked form of the key; safe to show and copy.</summary>
    public string? KeyMask { get; init; }

    /// <summary>
    /// Reads the UTC clock each time, so the value can flip from false to true during a long run; a
    /// null expiry always gives false.
    /// </summary>
    public bool IsExpired => ExpiresUtc is { } e && e < DateTimeOffset.UtcNow;
}
