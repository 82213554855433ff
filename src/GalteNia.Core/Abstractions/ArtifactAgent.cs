using System.Text.Json.Serialization;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Constants and helpers for the companion agent that runs on an Android device and stages recovered data
/// for the application.
/// </summary>
public static class MrpAgent
{
    /// <summary>The agent's display name.</summary>
    public const string Name = "MRP-Agent";
    /// <summary>Wire protocol version.</summary>
    public const int Protocol = 1;
    /// <summary>The agent version this build of the application ships with.</summary>
    public const int BundledVersionCode = 19;
    public const string Package = "in.dravovia.galtenia.companion";

    /// <summary>The categories one recovery run wants, as the protocol names them.</summary>
    public static IReadOnlyList<string> CategoriesFor(ScanRequest request)
    {
        // Empty when the request wants none of these types; other artifact types add no category.
        var categories = new List<string>();
        if (request.Wants(ArtifactType.Contact)) categories.Add("contacts");
        if (request.Wants(ArtifactType.CallLog)) categories.Add("calls");
        // One artifact type maps to two protocol categories, so a message request always asks for
        // both sms and mms.
        if (request.Wants(ArtifactType.Message))
        {
            categories.Add("sms");
            categories.Add("mms");
        }
        if (request.Wants(ArtifactType.CalendarEvent)) categories.Add("calendar");
        // Order follows the checks: contacts, calls, sms, mms, calendar.
        return categories;
    }

    /// <summary>The Android permissions the agent asks for.</summary>
    public static IReadOnlyList<string> Permissions { get; } =
    [
        "android.permission.READ_CONTACTS",
        "android.permission.READ_CALL_LOG",
        "android.permission.READ_SMS",
        "android.permission.READ_CALENDAR",
        "android.permission.READ_MEDIA_IMAGES",
        "android.permission.READ_MEDIA_VIDEO",
        "android.permission.READ_MEDIA_AUDIO",
        "android.permission.READ_EXTERNAL_STORAGE",
        "android.permission.POST_NOTIFICATIONS",
    ];
}

/// <summary>One poll of the agent.</summary>
public sealed record AgentStatus(
    string Agent,
    int Protocol,
    string AgentVersion,
    string? Session,
    string State,
    IReadOnlyDictionary<string, AgentCategory> Categories)
{
    /// <summary>True once the session has reached a terminal state.</summary>
    public bool IsFinished => State is "complete" or "failed" or "declined";
}

/// <summary>
/// Wire names are fixed to lowercase "status" and "count" whatever the serializer's naming policy.
/// Count is nullable, so a missing or null count stays null rather than reading as zero.
/// </summary>
public sealed record AgentCategory(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("count")] int? Count);

/// <summary>
/// The outcome of copying app data to the device.
/// </summary>
public sealed class AppCloneResult
{
    /// <summary>Package IDs whose data is now on the device.</summary>
    public List<string> AppsInstalled { get; } = [];

    /// <summary>Everything deliberately not copied, each with a short reason.</summary>
    public List<string> Skipped { get; } = [];
}

/// <summary>Parameters for one archive pull. The zip path is on THIS machine.</summary>
public sealed record ArchiveRequest(
    string DeviceId,
    string ZipPath,
    bool IncludeDataPartition = true,
    long MaxBytes = 0);

/// <summary>Progress of one archive pull.</summary>
public sealed record ArchiveProgress(
    string Stage,
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal,
    string? CurrentApp);
