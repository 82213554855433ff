using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Reads the phone's own contacts, calls, messages and calendar over USB, read on the phone.
///
/// The phone exports the records it was asked for to a folder of files. That folder is then read
/// by <see cref="CompanionBundleExtractor"/>, the same code that reads a companion bundle, so
/// nothing is decoded twice.
/// </summary>
public sealed class AndroidPhoneRecordsExtractor : IArtifactExtractor
{
    /// <summary>
    /// Passed to the bundle reader with every record read from the export folder.
    /// </summary>
    public const string Origin = "read from the phone over USB (its own contacts, call and message records)";

    public string Name => "Phone records over USB";
    public double ProgressWeight => 9;
    public IReadOnlyCollection<ArtifactType> Produces { get; } =
    [
        ArtifactType.Message,
        ArtifactType.Contact,
        ArtifactType.CallLog,
        ArtifactType.CalendarEvent
    ];

    /// <summary>
    /// Runs only on a full-access Android session with no MTP shell path, outside Quick mode, and
    /// when at least one record kind is wanted. An existing companion bundle folder stops it, but a
    /// named folder that is missing does not.
    /// </summary>
    public bool CanHandle(ExtractionContext ctx) =>
        ctx.Session is IPhoneRecordReader
        && ctx.Session.Device.Platform == MobilePlatform.Android
        && ctx.Session.Device.AccessLevel >= AccessLevel.Debug
        && ctx.Session.Device.MtpShellPath is null
        && ctx.Request.Mode != ScanMode.Quick
        && Kinds(ctx.Request).Count > 0
        && (ctx.Request.CompanionBundleDirectory is not { } existing || !Directory.Exists(existing));

    /// <summary>Which records the scan asked for, in the words the phone's own program uses.</summary>
    internal static List<string> Kinds(ScanRequest r)
    {
        // An empty list means nothing was asked for, and CanHandle then returns false.
        var kinds = new List<string>();
        if (r.Wants(ArtifactType.Contact)) kinds.Add("contacts");
        if (r.Wants(ArtifactType.CallLog)) kinds.Add("calls");
        if (r.Wants(ArtifactType.Message))
        {
            // Asking for messages at all means asking for both tables.
            kinds.Add("sms");
            kinds.Add("mms");
        }
        if (r.Wants(ArtifactType.CalendarEvent)) kinds.Add("calendar");
        return kinds;
    }

    public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(
        ExtractionContext ctx,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var reader = (IPhoneRecordReader)ctx.Session;
        var folder = SecureTemp.NewDirectory("phone-records-");
        ctx.Work.SetActivity("Reading contacts, calls and messages");

        var exported = await reader.ExportRecordsAsync(folder, Kinds(ctx.Request), ct).ConfigureAwait(false);
        // A failed export ends the step with one warning and no items instead of throwing.
        if (exported.IsFailure) { ctx.Warnings.Add($"Contacts, calls and messages: {exported.Error}"); yield break; }

        // Whatever the phone could not give is reported, so a report short one of its tables says so.
        foreach (var problem in exported.Value.Problems) ctx.Warnings.Add($"The phone did not give {problem}");

        // The export folder is read with the companion bundle reader, tagged with this step's
        // Origin.
        await foreach (var record in CompanionBundleExtractor
            .ReadAsync(folder, Origin, ctx.Request.DeviceId, ctx.Warnings, ct).ConfigureAwait(false))
            yield return record;
    }
}
