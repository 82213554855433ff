using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalteNia.App.Services;

/// <summary>
/// Verifies the install against its shipped inventory (install-manifest.json). Antivirus / OS
/// protection can quarantine or alter files; this reports exactly which files are missing or
/// changed, so support can see the cause on the user's screen (and via `--verify-install`)
/// instead of guessing.
/// </summary>
public static class InstallVerifier
{
    public const string Switch = "--verify-install";
    public const string ManifestName = "install-manifest.json";

    /// <summary>
    /// Sha256 is compared without regard to case; Size is read from the manifest but not checked.
    /// </summary>
    private sealed record Entry(string Path, string Sha256, long Size);

    /// <summary>Writes a report to <paramref name="reportPath"/> and returns 0 (all good), 2 (files changed/missing), 3 (no manifest).</summary>
    public static int Run(string reportPath)
    {
        string root = AppContext.BaseDirectory;
        string manifestPath = Path.Combine(root, ManifestName);
        var lines = new List<string>();
        int exitCode;
        // Exit code 3 lets the --verify-install switch tell "cannot verify" apart from "files
        // changed".
        if (!File.Exists(manifestPath))
        {
            lines.Add("No install-manifest.json next to the program — cannot verify this installation.");
            exitCode = 3;
        }
        else
        {
            string manifestJson = File.ReadAllText(manifestPath);
            var entries = JsonSerializer.Deserialize<List<Entry>>(manifestJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            foreach (Entry entry in entries)
            {
                // Manifest paths are relative to the program folder.
                string path = Path.Combine(root, entry.Path);
                if (!File.Exists(path))
                {
                    lines.Add("MISSING  " + entry.Path);
                    continue;
                }
                string actual;
                try
                {
                    using FileStream fs = File.OpenRead(path);
                    actual = Convert.ToHexString(SHA256.HashData(fs));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A locked or denied file is reported and counts toward the failures, but does
                    // not stop the scan.
                    lines.Add($"UNREADABLE  {entry.Path} ({ex.Message})");
                    continue;
                }
                if (!actual.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    lines.Add("CHANGED  " + entry.Path);
            }
            // Checked before the header is inserted: any MISSING, UNREADABLE or CHANGED line gives
            // exit code 2.
            exitCode = lines.Count == 0 ? 0 : 2;
            lines.Insert(0, exitCode == 0
                ? $"OK: all {entries.Count} files present and unmodified."
                : $"{lines.Count} of {entries.Count} files are missing or changed (often antivirus quarantine):");
        }
        // The exit code is returned even when the report cannot be written.
        try { File.WriteAllLines(reportPath, lines); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* report is optional */ }
        return exitCode;
    }
}
