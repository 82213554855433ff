/*
 * Exports a phone's contacts, calls, SMS, MMS and calendar events over adb into JSON files.
 * ExportRecordsAsync looks up each requested kind in RecordKinds, runs one `content query` with
 * that kind's URI and columns, parses the text output through ContentQuery, and shapes each row
 * with the kind's Row function before writing the kind's file. Unknown or failed kinds are
 * collected as problems rather than stopping the loop.
 */
using System.Globalization;
using System.Text.Json;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;

namespace GalteNia.Devices.Adb;

/// <summary>
/// The phone's own contacts, calls, messages and calendar, read over USB through Android's
/// content providers (<c>content query</c>) and written as the same JSON files the companion
/// agent exports (contacts.json, calllog.json, sms.json, mms.json, calendar.json), so one reader
/// decodes both.
/// </summary>
public sealed partial class AndroidDeviceSession : IPhoneRecordReader
{
    /// <summary>Per kind: the provider, the columns asked for, the file written and how a row is written.</summary>
    private static readonly Dictionary<string, (string Uri, string[] Columns, string File, Func<Dictionary<string, string?>, object> Row)> RecordKinds = new()
    {
        ["contacts"] = ("content://com.android.contacts/data/phones", ["contact_id", "display_name", "data1", "account_type"], "contacts.json",
            r => new { contactId = Num(r, "contact_id"), name = r["display_name"] ?? "", numbers = new[] { new { number = r["data1"] ?? "" } }, account = r["account_type"] ?? "" }),
        ["calls"] = ("content://call_log/calls", ["number", "type", "date", "duration", "name"], "calllog.json",
            r => new { number = r["number"] ?? "", type = Num(r, "type"), date = Num(r, "date"), duration = Num(r, "duration"), name = r["name"] ?? "" }),
        ["sms"] = ("content://sms", ["address", "body", "type", "date", "read"], "sms.json",
            r => new { address = r["address"] ?? "", body = r["body"] ?? "", type = Num(r, "type"), date = Num(r, "date"), read = r["read"] == "1" }),
        ["mms"] = ("content://mms", ["_id", "msg_box", "date", "sub"], "mms.json",
            r => new { id = Num(r, "_id"), box = Num(r, "msg_box"), date = Num(r, "date"), subject = r["sub"] ?? "" }),
        ["calendar"] = ("content://com.android.calendar/events", ["title", "dtstart", "dtend", "eventLocation", "description", "allDay"], "calendar.json",
            r => new { title = r["title"] ?? "", start = Num(r, "dtstart"), end = Num(r, "dtend"), location = r["eventLocation"] ?? "", description = r["description"] ?? "", allDay = r["allDay"] == "1" }),
    };

    /// <summary>
    /// Returns a failure only when every requested kind failed. An empty kinds list yields success
    /// with no problems, as does a partial export, which lists its failures.
    /// </summary>
    public async Task<Result<PhoneRecordExport>> ExportRecordsAsync(string directory, IReadOnlyCollection<string> kinds,
        CancellationToken ct = default)
    {
        // The directory is created before any query, so it exists even when every kind then fails.
        Directory.CreateDirectory(directory);
        var problems = new List<string>();
        foreach (var kind in kinds)
        {
            // An unknown kind is reported and skipped, and it counts toward the all-failed check.
            if (!RecordKinds.TryGetValue(kind, out var recordKind)) { problems.Add($"{kind} (not a kind of record this reads)"); continue; }
            var output = await _adb.ShellAsync(Device.SerialNumber!,
                ["content", "query", "--uri", recordKind.Uri, "--projection", string.Join(':', recordKind.Columns)], ct).ConfigureAwait(false);
            // A shell call that succeeded can still carry a provider error in its printed output,
            // so both paths feed the same problem entry.
            var error = output.IsFailure ? output.Error : ContentQuery.Error(output.Value);
            if (error is not null) { problems.Add($"its {kind} ({error})"); continue; }
            // Parse is given the same column list as the projection, so each row's keys match what
            // Row reads.
            var rows = ContentQuery.Parse(output.Value, recordKind.Columns).Select(recordKind.Row).ToList();
            // A kind named twice in kinds is queried twice, and the later write overwrites the
            // file.
            await File.WriteAllTextAsync(Path.Combine(directory, recordKind.File), JsonSerializer.Serialize(rows), ct).ConfigureAwait(false);
        }
        // Nothing at all came back: the export failed rather than fell short.
        return problems.Count == kinds.Count && kinds.Count > 0
            ? Result.Fail<PhoneRecordExport>("the phone gave none of its records: " + string.Join("; ", problems))
            : Result.Ok(new PhoneRecordExport(directory, problems));
    }

    /// <summary>
    /// Missing, null or non-integer values become 0. For example, "1700000000000" gives
    /// 1700000000000, while null or "abc" gives 0.
    /// </summary>
    private static long Num(Dictionary<string, string?> row, string column) =>
        long.TryParse(row.GetValueOrDefault(column), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
