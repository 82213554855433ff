using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteNia.Core.Common;
using GalteNia.Core.Forensic;

namespace GalteNia.Engine.Forensic;

/// <summary>
/// Reads an examiner supplied key catalogue (JSON) into the app's typed summary.
/// </summary>
public static class KeyMaterialInspector
{
    // Anything over 64 MB is refused without being parsed.
    private const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Fails only for a missing, oversized, unparsable or unreadable file; a well-formed JSON file
    /// with neither key yields an empty catalogue.
    /// </summary>
    public static Result<KeyMaterialSummary> Inspect(string path)
    {
        try
        {
            if (!File.Exists(path))
                return Result.Fail<KeyMaterialSummary>($"'{path}' was not found.");

            // Checking the length first keeps an oversized file from ever being read into memory.
            if (new FileInfo(path).Length > MaxBytes)
                return Result.Fail<KeyMaterialSummary>("The key file is larger than expected for a key catalogue (over 64 MB).");

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var entries = new List<KeyMaterialEntry>();

            // crypto_engine is an object mapping an Android FBE metadata class
            // name to a hex key. The class name is kept verbatim; the key is
            // only fingerprinted, never echoed.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("crypto_engine", out var engine)
                && engine.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in engine.EnumerateObject())
                {
                    // A non-string value is catalogued with size zero and the placeholder
                    // fingerprint rather than rejected.
                    var hex = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? ""
                        : "";
                    // Each property becomes an entry even if its key is empty, so the class name
                    // still appears in the record.
                    entries.Add(new KeyMaterialEntry(
                        Kind: "FBE/metadata class key (crypto_engine)",
                        Id: property.Name,
                        LengthBytes: hex.Length / 2,
                        Fingerprint: Fingerprint(hex),
                        Note: "Extracted, TEE/hardware-bound key material. Catalogued only; GalteNia does not apply it."));
                }
            }

            // rpmb is a single hex artifact. An empty or all-zero value is the
            // zeroed no-RPMB case: RpmbField still records that the field was
            // present, RpmbZeroed marks the zero case, and no entry is added for it.
            bool rpmbField = false, rpmbZeroed = false;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("rpmb", out var rpmb)
                && rpmb.ValueKind == JsonValueKind.String)
            {
                var hex = rpmb.GetString() ?? "";
                rpmbField = true;
                // An empty string counts as zeroed, so RpmbZeroed is true and no entry is added.
                rpmbZeroed = hex.Length == 0 || hex.All(c => c == '0');
                if (!rpmbZeroed)
                    entries.Add(new KeyMaterialEntry(
                        "RPMB-related artifact", "rpmb", hex.Length / 2, Fingerprint(hex),
                        "Replay-Protected Memory Block artifact. Catalogued only; GalteNia does not use it to unwrap keys."));
            }

            // A number that does not fit an int is recorded as absent rather than failing the read.
            int? type = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.Number
                && t.TryGetInt32(out var typeValue) ? typeValue : null;
            int? version = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var versionValue) ? versionValue : null;

            return Result.Ok(new KeyMaterialSummary
            {
                Path = path,
                Entries = entries,
                RpmbField = rpmbField,
                RpmbZeroed = rpmbZeroed,
                Type = type,
                Version = version,
                Provenance = "Examiner-supplied key material. These are device-bound keys extracted by "
                           + "another tool. GalteNia records them for chain-of-custody but does not "
                           + "apply them to decrypt protected user data; doing so would require the "
                           + "original device or vendor-supported hardware operations."
            });
        }
        catch (JsonException)
        {
            return Result.Fail<KeyMaterialSummary>("The key file is not valid JSON, so it could not be read as a key catalogue.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<KeyMaterialSummary>($"The key file could not be read: {ex.Message}");
        }
    }

    // First eight hex of the SHA-256. Identifies a key without reproducing it.
    private static string Fingerprint(string hex)
    {
        // An empty key has no meaningful hash, so a dash marks it instead of the hash of nothing.
        if (string.IsNullOrEmpty(hex)) return "—";
        // Hashes the hex text as written, so the same key in upper and lower case gives different
        // fingerprints.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(hex)))[..8];
    }
}
