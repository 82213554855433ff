using System.Net.Http.Json;
using GalteNia.Core.Common;

namespace GalteNia.Licensing;

/// <summary>
/// Checks for and downloads new releases. An offline machine simply finds
/// no offer.
/// </summary>
public sealed class UpdateClient(HttpClient http, Uri? feed = null, string? publicKeyHex = null)
{
    /// <summary>Where releases are announced. The GALTENIA_UPDATE_URL
    /// environment variable takes precedence, so the feed can be pointed
    /// somewhere else without rebuilding.</summary>
    public static readonly Uri DefaultFeed = new("https://zalririo.example/downloads/galteniapro/update.json");

    readonly HttpClient _http = http;
    /// <summary>
    /// An explicit feed wins over the environment variable, and a variable that is not an absolute
    /// URI falls back to the default feed.
    /// </summary>
    readonly Uri _feed = feed
        ?? (Uri.TryCreate(Environment.GetEnvironmentVariable("GALTENIA_UPDATE_URL"), UriKind.Absolute, out var env)
            ? env
            : DefaultFeed);
    readonly string? _publicKeyHex = publicKeyHex;

    /// <summary>The product version as major, minor and build: read from the
    /// informational version (anything after a '+' or '-' is cut away), else
    /// from the assembly version, else 1.0.0. A missing minor or build part
    /// is read as zero.</summary>
    public static Version ProductVersion(string? informational, Version? assembly = null)
    {
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var text = informational.Trim();
            // Cutting at '-' as well as '+' drops a prerelease tag and build metadata, e.g.
            // "2.3.1-beta+abc" gives 2.3.1.
            var cut = text.IndexOfAny(['+', '-']);
            if (cut >= 0) text = text[..cut];
            // Version reports an unspecified part as -1, so "2.3" parses with Build -1; Math.Max
            // turns that into 2.3.0.
            if (Version.TryParse(text, out var parsed))
                return new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build));
        }
        return assembly is null
            ? new Version(1, 0, 0)
            : Normalize(assembly);
    }

    /// <summary>
    /// Both sides of a comparison must be normalized, since 2.3 (Build -1) counts as less than
    /// 2.3.0 and would wrongly look older.
    /// </summary>
    static Version Normalize(Version v) => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>
    /// Asks the update site whether something newer than this installation
    /// exists. Offline is an ordinary answer: an unreachable service is
    /// reported as an "offline:" failure and never blocks the work.
    /// </summary>
    public async Task<Result<UpdateOffer?>> CheckAsync(Version current, CancellationToken ct = default)
    {
        // The feed itself must be reached over https (or on this machine).
        if (_feed.Scheme != Uri.UriSchemeHttps && !_feed.IsLoopback)
            return Result.Fail<UpdateOffer?>("untrusted: the update address is not secure (https required)");

        string text;
        try
        {
            using var response = await _http.GetAsync(_feed, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Result.Fail<UpdateOffer?>($"server: the update service is not available ({(int)response.StatusCode})");
            // The header check refuses an oversized answer before its body is read; the length
            // check after reading catches a missing or false header.
            if (response.Content.Headers.ContentLength > MaxFeedChars)
                return Result.Fail<UpdateOffer?>("server: the update information is too large");
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (text.Length > MaxFeedChars)   // the advertised length can be absent or wrong
                return Result.Fail<UpdateOffer?>("server: the update information is too large");
        }
        catch (HttpRequestException ex)
        {
            return Result.Fail<UpdateOffer?>("offline: could not reach the update service (" + ex.Message + ")");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return Result.Fail<UpdateOffer?>("offline: the update service did not answer in time");
        }

        var read = UpdateManifest.Read(text, _publicKeyHex);
        if (read.IsFailure)
            return Result.Fail<UpdateOffer?>(read.Error);

        var offer = read.Value;
        // Only a strictly newer release is offered; an equal or older manifest yields success with
        // no offer.
        return Result.Ok(Normalize(offer.Version) > Normalize(current) ? offer : null);
    }

    /// <summary>Upper bound on the size of the update information.</summary>
    const int MaxFeedChars = 64 * 1024;

    /// <summary>Downloads the offered installer into the folder. Every byte
    /// is hashed as it arrives; a file whose size or fingerprint does not
    /// match the signed manifest is deleted and never returned.</summary>
    public async Task<Result<string>> DownloadAsync(UpdateOffer offer, string folder,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        // The file name comes from the server's URL path. A name that is empty or not an .exe is
        // replaced by a fixed pattern, and invalid file-name characters are stripped.
        var name = Path.GetFileName(offer.Download.AbsolutePath);
        if (string.IsNullOrWhiteSpace(name) || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = $"GalteNiaPro-Setup-{offer.Version.ToString(3)}-x64.exe";
        var safeName = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        var target = Path.Combine(folder, safeName);
        // Bytes go to a .part file first, so the target name only ever appears once size and hash
        // have been checked.
        var partial = target + ".part";

        string? untrusted = null;
        try
        {
            using var response = await _http.GetAsync(offer.Download, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Result.Fail<string>($"server: the update could not be downloaded ({(int)response.StatusCode})");

            await using (var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            using (var sha = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var buffer = new byte[64 * 1024];
                long total = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += n;
                    // Stopping as soon as the count passes the signed size keeps an oversized
                    // response from being written to disk in full.
                    if (total > offer.SizeBytes) { untrusted = "the download is larger than the release it should be"; break; }
                    sha.AppendData(buffer, 0, n);
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    progress?.Report(total);
                }
                // A short stream fails on the byte count before the hash is compared, which yields
                // the clearer message.
                if (untrusted is null && total != offer.SizeBytes)
                    untrusted = $"the download stopped early ({total:N0} of {offer.SizeBytes:N0} bytes)";
                else if (untrusted is null &&
                         !Convert.ToHexString(sha.GetHashAndReset()).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                    untrusted = "the downloaded file is not the signed release (its fingerprint differs)";
            }

            if (untrusted is not null)
            {
                TryDelete(partial);
                return Result.Fail<string>("untrusted: " + untrusted);
            }

            // Overwrite replaces an earlier download of the same release left in the folder.
            File.Move(partial, target, overwrite: true);
            return Result.Ok(target);
        }
        catch (HttpRequestException ex)
        {
            TryDelete(partial);
            return Result.Fail<string>("offline: the download failed (" + ex.Message + ")");
        }
        catch (IOException ex)
        {
            TryDelete(partial);
            return Result.Fail<string>("server: the download could not be saved (" + ex.Message + ")");
        }
        catch (OperationCanceledException)
        {
            // The partial file is removed even when the caller cancels, and the cancellation is
            // then rethrown rather than turned into a result.
            TryDelete(partial);
            throw;
        }
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
