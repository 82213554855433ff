namespace GalteNia.Extraction;

using GalteNia.Core;

/// <summary>
/// Maps an installed application's private database to its content type and column layout, so the
/// engine can pull SMS, calls, messenger chats and browser history out of Android and iOS stores.
/// </summary>
public sealed record AppDataStore(
    string AppName,
    string Package,
    ArtifactType PrimaryType,
    /// <summary>Path of the store inside the Android dump (package without the leading slash).</summary>
    string? AndroidDbPath,
    /// <summary>Path of the store inside the iOS backup.</summary>
    string? IosBackupRelativePath,
    /// <summary>Tables a message store might use.</summary>
    string[] MessageTables,
    ColumnMap? Android = null,
    ColumnMap? Ios = null);

/// <summary>
/// Body columns are joined to form the text. An empty array means no plain column holds it, and
/// Format says how to decode the text instead, as with Telegram's TelegramTl blob. A null Time
/// leaves records undated, as the contact maps do. Epoch defaults to Unix milliseconds, so a map
/// that names only a time column is read on that scale.
/// </summary>
public sealed record ColumnMap(
    /// <summary>Columns joined to form the message body.</summary>
    string[] Body,
    string? Time = null,
    TimeEpoch Epoch = TimeEpoch.UnixMilliseconds,
    BodyFormat Format = BodyFormat.Text);

/// <summary>
/// Columns yields null when a store has no map for that platform, as with Signal on both platforms
/// or Safari on Android.
/// </summary>
public static class AppDataCatalog
{
    /// <summary>Pick the column map for the platform being decoded.</summary>
    public static ColumnMap? Columns(this AppDataStore store, bool ios) =>
        ios ? store.Ios : store.Android;

    /// <summary>Lookup a content store by Android package name.</summary>
    public static AppDataStore? ForPackage(string package) =>
        Stores.FirstOrDefault(s => string.Equals(s.Package, package, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null Android or iOS path means the app is not catalogued on that platform. Android paths
    /// begin with the package folder and have no leading slash. ForPackage takes the first match in
    /// list order, so the shared contacts-provider package always resolves to Contacts, never to
    /// Call Log.
    /// </summary>
    public static readonly IReadOnlyList<AppDataStore> Stores = new List<AppDataStore>
    {
        // ---- Core phone data ----
        new("SMS/MMS", "com.android.providers.telephony", ArtifactType.Message,
            "com.android.providers.telephony/databases/mmssms.db",
            "Library/SMS/sms.db", new[] { "sms", "message", "pdu" },
            new ColumnMap(new[] { "body" }, "date"),
            new ColumnMap(new[] { "text" }, "date", TimeEpoch.AppleAbsolute)),

        new("Contacts", "com.android.providers.contacts", ArtifactType.Contact,
            "com.android.providers.contacts/databases/contacts2.db",
            "Library/AddressBook/AddressBook.sqlitedb", new[] { "raw_contacts", "data", "ABPerson" },
            new ColumnMap(new[] { "display_name", "data1" }),
            new ColumnMap(new[] { "First", "Last", "Organization" })),

        new("Call Log", "com.android.providers.contacts", ArtifactType.CallLog,
            "com.android.providers.contacts/databases/calllog.db",
            "Library/CallHistoryDB/CallHistory.storedata", new[] { "calls", "ZCALLRECORD" },
            new ColumnMap(new[] { "name", "number" }, "date"),
            new ColumnMap(new[] { "ZNAME", "ZADDRESS" }, "ZDATE", TimeEpoch.AppleAbsolute)),

        // ---- Messengers ----
        new("WhatsApp", "com.whatsapp", ArtifactType.MessengerChat,
            "com.whatsapp/databases/msgstore.db",
            "ChatStorage.sqlite", new[] { "messages", "message", "ZWAMESSAGE" },
            new ColumnMap(new[] { "text_data", "data" }, "timestamp"),
            new ColumnMap(new[] { "ZTEXT" }, "ZMESSAGEDATE", TimeEpoch.AppleAbsolute)),

        new("Telegram", "org.telegram.messenger", ArtifactType.MessengerChat,
            "org.telegram.messenger/files/cache4.db",
            "telegram-data/account/db_sqlite", new[] { "messages_v2", "messages" },
            // cache4.db/db_sqlite hold TL-serialised Message objects in the `data` blob, not human columns.
            new ColumnMap(System.Array.Empty<string>(), "date", TimeEpoch.UnixSeconds, BodyFormat.TelegramTl)),

        new("Viber", "com.viber.voip", ArtifactType.MessengerChat,
            "com.viber.voip/databases/viber_messages",
            null, new[] { "messages" },
            new ColumnMap(new[] { "body" }, "msg_date")),

        new("LINE", "jp.naver.line.android", ArtifactType.MessengerChat,
            "jp.naver.line.android/databases/naver_line",
            null, new[] { "chat_history" },
            new ColumnMap(new[] { "content" }, "created_time")),

        new("Kik", "kik.android", ArtifactType.MessengerChat,
            "kik.android/databases/kikDatabase.db",
            null, new[] { "messagesTable" },
            new ColumnMap(new[] { "body" }, "timestamp")),

        new("Signal", "org.thoughtcrime.securesms", ArtifactType.MessengerChat,
            "org.thoughtcrime.securesms/databases/signal.db",
            null, new[] { "message", "mms", "sms" }),

        new("Instagram Direct", "com.instagram.android", ArtifactType.MessengerChat,
            "com.instagram.android/databases/direct.db",
            null, new[] { "messages" },
            new ColumnMap(new[] { "text" }, "timestamp", TimeEpoch.UnixMicroseconds, BodyFormat.InstagramJson)),

        // ---- Browser history ----
        new("Chrome History", "com.android.chrome", ArtifactType.Url,
            "com.android.chrome/app_chrome/Default/History",
            null, new[] { "urls", "visits" },
            new ColumnMap(new[] { "title", "url" }, "last_visit_time", TimeEpoch.WebKitMicroseconds)),

        new("Safari History", "com.apple.mobilesafari", ArtifactType.Url,
            null,
            "Library/Safari/History.db", new[] { "history_items", "history_visits" },
            Ios: new ColumnMap(new[] { "title", "url" }, "visit_time", TimeEpoch.AppleAbsolute)),
    };
}
