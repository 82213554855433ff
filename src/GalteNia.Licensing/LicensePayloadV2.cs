namespace GalteNia.Licensing;

/// <summary>
/// The signed payload of a v2 license. Deliberately limited to data about the
/// holder and terms — no secrets, no revocation feed. The public key alone can
/// verify it; the publisher holds the signing seed and never ships it.
/// </summary>
public sealed class LicensePayloadV2
{
    /// <summary>
    /// Read by the verifier to tell formats apart; the signature context is also versioned to
    /// match.
    /// </summary>
    public int V { get; init; } = 2;
    public string Product { get; init; } = LicenseFormat.Product;
    public string Edition { get; init; } = "Pro";
    public string[] Features { get; init; } = [];

    public required string LicenseId { get; init; }
    public required string LicensedTo { get; init; }
    public string? Email { get; init; }
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }

    /// <summary>Account binding: hash of the normalized <see cref="LicenseKey"/>.</summary>
    public required string KeyHash { get; init; }

    /// <summary>The machine this license is bound to, and what it adds up to.</summary>
    public required string MachineCode { get; init; }
    /// <summary>
    /// These identifiers are kept beside the code so hardware changes can be judged signal by
    /// signal against MinMatch.
    /// </summary>
    public required Dictionary<string, string> Machine { get; init; }

    /// <summary>Permanence level: the license keeps verifying through hardware
    /// changes that keep at least this many machine signals.</summary>
    public int MinMatch { get; init; }

    /// <summary>Display mask of the key, e.g. THRG-4-…XK7K. Cosmetic only.</summary>
    public string KeyMask { get; init; } = "";
}
