/*
 * Decides, for a connected device or an opened source, how well each data category can be
 * recovered (Supported, Limited or Unavailable), with a localized explanation and an optional
 * recovery hint. For builds one row per listed category by calling Resolve. Resolve either answers
 * a single type through ResolveType, or builds the Application Data row by resolving each of its
 * parts and merging them. ResolveType is an ordered chain of checks on platform, connection,
 * access level, root or jailbreak and backup encryption, and it hands imported sources and storage
 * cards to Imported and Storage. No state is kept, so every call recomputes its answer from the
 * device it is given.
 */
using GalteNia.App.Localization;
using GalteNia.Core;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using GalteNia.App.Converters;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The capability matrix as data: which categories each device allows here,
/// in one place, derived from the device card. "Application Data" is a section of
/// several parts; its row combines them.
/// </summary>
public static class CapabilityMatrix
{
    /// <summary>Every category the tool shows: the media parts, Application Data, and the rest.</summary>
    public static readonly ArtifactType[] Categories =
    [
        ArtifactType.Photo, ArtifactType.Video, ArtifactType.Audio, ArtifactType.Document,
        ArtifactType.ApplicationData,
        ArtifactType.Message, ArtifactType.Contact, ArtifactType.CallLog,
        ArtifactType.Email, ArtifactType.CalendarEvent, ArtifactType.Note, ArtifactType.Location,
        ArtifactType.MessengerChat, ArtifactType.DeviceSystemInfo
    ];

    /// <summary>The parts of the Application Data section, in its order.</summary>
    private static readonly ArtifactType[] ApplicationDataParts =
    [
        ArtifactType.ApplicationData, ArtifactType.Url,
        ArtifactType.UnknownBinary, ArtifactType.Archive
    ];

    /// <summary>
    /// Returns one row for each entry of Categories, 14 in all, in that array's order, so a view
    /// can bind the list directly. ToList runs Resolve for every category at once, so the result
    /// reflects the device as it was when For was called.
    /// </summary>
    public static IReadOnlyList<CategorySupport> For(MobileDevice d) =>
        Categories.Select(t => Resolve(d, t)).ToList();

    /// <summary>What this device allows for one category; every branch names the next step.</summary>
    public static CategorySupport Resolve(MobileDevice d, ArtifactType t)
    {
        // A type whose result category, as ResultCategories.Of reports it, is not Application Data
        // is answered on its own. Otherwise the combined row below is built, and that row always
        // reports ArtifactType.ApplicationData, even when t was a different type that
        // ResultCategories.Of places there.
        if (ResultCategories.Of(t) != ArtifactType.ApplicationData)
            return ResolveType(d, t);

        // Application Data answers with its parts combined.
        var parts = ApplicationDataParts.Select(p => ResolveType(d, p)).ToList();
        // The parts that are not unavailable decide the level. Example: a non-rooted Android
        // device with USB debugging gives Limited for ApplicationData and Url, but Unavailable for
        // UnknownBinary and Archive, which fall to the switch's default case, so two of the four
        // parts are possible.
        var possible = parts.Where(p => !p.IsUnavailable).ToList();
        // When every part is unavailable, their details are joined with spaces and Distinct
        // removes repeats. Example: non-rooted Android without debugging gives "Turn on USB
        // debugging…" twice (ApplicationData, Url) and "Needs an owner-rooted device…" twice, so
        // the text holds two sentences, not four.
        if (possible.Count == 0)
            return new CategorySupport(ArtifactType.ApplicationData, SupportLevel.Unavailable,
                string.Join(" ", parts.Select(p => p.Detail).Distinct()), RecoverHint.None);
        // Supported needs all four parts to be possible and every one of them to be supported.
        // Example: on a rooted Android device, all four parts reach the switch's default case and
        // are Supported, so the row is Supported. If even one part is Limited or missing, the row
        // is Limited.
        var level = possible.Count == parts.Count && possible.All(p => p.IsSupported)
            ? SupportLevel.Supported : SupportLevel.Limited;
        // Each possible part becomes its own "label: detail" line, in ApplicationDataParts order.
        // The ApplicationData part itself takes the localized "App Files" label, while the other
        // parts take the converter's label. The combined row carries RecoverHint.None whatever
        // hints its parts had.
        return new CategorySupport(ArtifactType.ApplicationData, level,
            string.Join("\n", possible.Select(p =>
                (p.Type == ArtifactType.ApplicationData ? Loc.Label("App Files") : ArtifactTypeToLabelConverter.Label(p.Type)) + ": " + p.Detail)),
            RecoverHint.None);
    }

    /// <summary>
    /// The checks run from top to bottom and the first match returns, so the order of the blocks
    /// decides the answer. Connection comes first, then imported sources, then storage cards, then
    /// per-type rules for Android and iPhone, then an iPhone fallback, then an Android switch.
    /// Moving a block changes which rule wins.
    /// </summary>
    private static CategorySupport ResolveType(MobileDevice d, ArtifactType t)
    {
        // Ios and IPad count as locked. The flag picks the connection prompt and sends iPhone and
        // iPad devices to their backup-based branches below.
        var locked = d.Platform is MobilePlatform.Ios or MobilePlatform.IPad;
        // Any category is Unavailable while the platform is Unknown or the device is not
        // Connected. This check runs before the imported and storage branches, so those sources
        // also need a Connected state to reach their own answers.
        if (d.Platform == MobilePlatform.Unknown || d.ConnectionState != ConnectionState.Connected)
            return new CategorySupport(t, SupportLevel.Unavailable,
                locked ? Loc.T("Unlock the device and tap “Trust” to continue.") : Loc.T("Allow USB debugging on the device to continue."), RecoverHint.None);

        // An imported source gets its own, per-kind answer.
        if (d.Platform == MobilePlatform.Imported)
            return Imported(d.ImportedKind ?? ImportedSourceKind.Unknown, t);

        // Storage cards: files only, present or deleted from the card's
        // file system, or found by their content when only an image of the card is loaded.
        if (d.Platform == MobilePlatform.Storage)
            return Storage(t);

        // Device and system records: with USB debugging on Android,
        // from the device backup on iPhone.
        if (t == ArtifactType.DeviceSystemInfo)
        {
            // Android path. Only here do access level and MtpShellPath matter for device and
            // system records.
            if (!locked)
            {
                // AccessLevel is compared with >=, so any level ordered at or above Debug passes.
                // A non-null MtpShellPath sends the device to Unavailable even when debugging is
                // on.
                if (d.AccessLevel >= AccessLevel.Debug && d.MtpShellPath is null)
                    return new CategorySupport(t, SupportLevel.Supported,
                        Loc.T("Device information, SIM slots, saved Wi-Fi names (Android 11+), accounts, installed apps, app usage and system logs. Wi-Fi passwords and the phone number are not readable."), RecoverHint.None);
                // Android access below Debug, or debugging with an MtpShellPath set, ends here.
                return new CategorySupport(t, SupportLevel.Unavailable,
                    Loc.T("Turn on USB debugging to read device and system records."), RecoverHint.None);
            }
            // On iPhone this category is always Limited, whether or not the device is jailbroken
            // or its backup is encrypted.
            return new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Device information from the iPhone; SIM identity and installed apps from a device backup."), RecoverHint.None);
        }

        // Email client files.
        if (t == ArtifactType.Email)
        {
            // On Android, email is Limited whatever the access level or root state. This branch
            // comes before the non-rooted app-data block and the rooted switch, so neither of them
            // can upgrade it.
            if (!locked)
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Mail files (.eml, .mbox) in shared storage; mail apps keep their mailboxes privately. Gmail can be read from a Google Takeout export."), RecoverHint.None);
            // On iPhone, email is Unavailable even for a jailbroken device, because this return
            // comes before the jailbreak check further down.
            return new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("iPhone backups do not include the Mail app's messages."), RecoverHint.None);
        }

        // Location data: Google Takeout's history on Android, device photos' GPS on iPhone.
        if (t == ArtifactType.Location)
        {
            // On Android, location is always Limited. Root only changes which explanation is
            // shown.
            if (!locked)
                return new CategorySupport(t, SupportLevel.Limited,
                    d.Capabilities.IsRooted
                        ? Loc.T("Location data is private to each app and not decoded; Google location history can be read from a Google Takeout export.")
                        : Loc.T("Location history is private to Google's apps; open a Google Takeout export (Devices › Open Backup File or Open Backup Folder) to read it."), RecoverHint.None);
            // On iPhone, location is Limited, with no condition on jailbreak or backup encryption.
            return new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Where photos and videos were taken, from a device backup."), RecoverHint.None);
        }

        // Notes: note files in shared storage on Android, from a device backup on iPhone.
        if (t == ArtifactType.Note)
        {
            // Android path for notes. Root is not consulted, so a rooted device gets the same
            // answer as a non-rooted one.
            if (!locked)
            {
                // Unlike the device-records branch, this one only checks the access level and
                // ignores MtpShellPath.
                if (d.AccessLevel >= AccessLevel.Debug)
                    return new CategorySupport(t, SupportLevel.Limited,
                        Loc.T("Note files saved or exported to shared storage (Samsung Notes, S Note, Memo, Evernote, OneNote). Note apps keep their own notes privately; Google Keep notes can be read from a Google Takeout export."), RecoverHint.None);
                // Below Debug there is no shared-storage search, so notes are Unavailable.
                return new CategorySupport(t, SupportLevel.Unavailable,
                    Loc.T("Turn on USB debugging to search the phone's shared storage."), RecoverHint.None);
            }
            // iPhone notes are Limited in every case.
            return new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Notes stored on the iPhone, from a device backup; locked notes show their title only."), RecoverHint.None);
        }

        // App data and web data from shared storage on a device that is not rooted.
        if (t is ArtifactType.ApplicationData or ArtifactType.Url && !locked
            && !d.Capabilities.IsRooted)
        {
            // The is-pattern binds before &&, so this block covers ApplicationData or Url on a
            // non-locked, non-rooted device. A rooted Android device skips it and reaches the
            // switch's default case, which answers Supported.
            if (d.AccessLevel >= AccessLevel.Debug)
            {
                // Web pages saved for offline reading; browsing history is private.
                if (t != ArtifactType.Url)
                    return new CategorySupport(t, SupportLevel.Limited,
                        Loc.T("App files in shared storage: app folders, databases (Deep Scan also rebuilds their deleted records from free space, the write-ahead log and the rollback journal), .apk and .obb packages and WhatsApp's encrypted chat backups. Each app's private data needs an owner-rooted device."), RecoverHint.None);
                // Url with debugging on: only saved pages are found, so it stays Limited.
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Web pages saved for offline reading (.mhtml) in shared storage. Browsing history and bookmarks are private to each browser; Chrome history can be read from a Google Takeout export."), RecoverHint.None);
            }
            // Without debugging, both ApplicationData and Url are Unavailable, and this is what
            // makes those two Application Data parts impossible in Resolve.
            return new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("Turn on USB debugging to search the phone's shared storage."), RecoverHint.None);
        }

        // Chat apps.
        if (t == ArtifactType.MessengerChat)
        {
            // Android path for chats. It is split first by root and then, for non-rooted devices,
            // by access.
            if (!locked)
            {
                // A non-rooted device can only use WhatsApp's backup, so the answer hinges on
                // debugging and on MtpShellPath being null. It is the only branch here that
                // returns RecoverHint.WhatsAppKey.
                if (!d.Capabilities.IsRooted)
                {
                    // WhatsApp's chat backup, when the owner has its 64-digit key.
                    if (d.AccessLevel >= AccessLevel.Debug && d.MtpShellPath is null)
                        return new CategorySupport(t, SupportLevel.Limited,
                            Loc.T("WhatsApp chats from its encrypted backup on the phone, when the owner enters the backup's 64-digit key in the scan options (Deep Scan); older backups show messages deleted since. Other chat apps keep their messages private; files sent in chats are found under their own categories."), RecoverHint.WhatsAppKey);
                    // A non-rooted device without Debug access, or with an MtpShellPath set,
                    // cannot reach the backup.
                    return new CategorySupport(t, SupportLevel.Unavailable,
                        Loc.T("Turn on USB debugging to search the phone's shared storage."), RecoverHint.None);
                }
                // With root, chats are Limited rather than Supported, because several apps store
                // their messages encoded or encrypted.
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Owner-rooted: chat app databases, including deleted records. WhatsApp, Viber, LINE and Kik text is read; Telegram stores messages encoded and Signal and WeChat encrypted, so only what their databases expose is shown."), RecoverHint.None);
            }
            // iPhone chats come from a backup and are Limited, with no jailbreak or encryption
            // check.
            return new CategorySupport(t, SupportLevel.Limited,
                Loc.T("WhatsApp (with attachments), Viber, LINE, Kik and WeChat chats, from a device backup on this PC. Other chat apps are listed as app databases under Application Data."), RecoverHint.None);
        }

        // Calendar events: with the owner's permission on Android, from a backup on iPhone.
        if (t == ArtifactType.CalendarEvent)
        {
            // On Android, calendar events are always Limited and carry RecoverHint.Agent, whatever
            // the root state or access level.
            if (!locked)
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Calendar events via MRP-Agent with the owner's permission."), RecoverHint.Agent);
            // iPhone calendar events are Limited, from a backup.
            return new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Calendar events stored on the iPhone, from a device backup."), RecoverHint.None);
        }

        // iPhone fallback for every type not handled above: media, messages, contacts, call log,
        // app data, Url, UnknownBinary and Archive.
        if (locked)
        {
            // Call log is tested before the jailbreak check, so a jailbroken iPhone still gets
            // Limited for calls.
            if (t is ArtifactType.CallLog)
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("WhatsApp and Viber calls from any device backup; phone call history only from an ENCRYPTED backup."), RecoverHint.None);
            // A jailbroken device makes the remaining types Supported, and this takes precedence
            // over the encrypted-backup text.
            if (d.Capabilities.IsJailbroken)
                return new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Owner-jailbroken: read from the device backup."), RecoverHint.None);
            // Without a jailbreak, the level is Limited either way; BackupIsEncrypted only chooses
            // whether the password step is mentioned.
            return new CategorySupport(t, SupportLevel.Limited,
                d.Capabilities.BackupIsEncrypted
                    ? Loc.T("Read from an encrypted device backup; the owner enters its password in the scan options.")
                    : Loc.T("Read from a device backup on this PC (create one in Tools)."), RecoverHint.None);
        }

        // Only connected Android devices that are neither imported nor storage cards get this far,
        // with types that no block above has answered.
        var rooted = d.Capabilities.IsRooted;
        // Switch cases are tried in order, so each guarded case must stay before the broader case
        // for the same types.
        switch (t)
        {
            // Media with Debug access or higher is Supported, and no root is needed.
            case ArtifactType.Photo or ArtifactType.Video or ArtifactType.Audio or ArtifactType.Document
                when d.AccessLevel >= AccessLevel.Debug:
                // Copied from shared storage; deleted files from the recycle bin and a card image.
                return new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Copied from shared storage (incl. WhatsApp media, recordings, Documents, Download); deleted files from the phone's recycle bin (Samsung, Android 11+) and from a card image; previews and thumbnails of deleted photos and videos from the Gallery's cache and the phone's media library."), RecoverHint.None);

            // Media without USB debugging: only what the file transfer tree shows.
            case ArtifactType.Photo or ArtifactType.Video or ArtifactType.Audio or ArtifactType.Document
                when !locked:
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Media transfer only; enable USB debugging for a full scan."), RecoverHint.None);

            // Root is checked before the two non-root cases below. Placing it after them would
            // give rooted devices Limited answers for messages, contacts and calls.
            case ArtifactType.Message or ArtifactType.Contact or ArtifactType.CallLog when rooted:
                // Rooted Android: all three types read from app databases.
                return new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Owner-rooted: app databases, including deleted records."), RecoverHint.None);
            // Non-rooted: messages and contacts depend on the agent, hence RecoverHint.Agent.
            case ArtifactType.Message or ArtifactType.Contact:
                // The detail mentions calls as well, though call log has its own case below with
                // its own text.
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("SMS, contacts and calls via MRP-Agent with the owner's permission; app chats and deleted records need root."),
                    RecoverHint.Agent);
            // Non-rooted call log: Limited with the agent hint.
            case ArtifactType.CallLog:
                // Its text also points to WhatsApp calls from the encrypted backup.
                return new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Phone calls via MRP-Agent with the owner's permission; WhatsApp calls from its encrypted backup when the owner gives its key."),
                    RecoverHint.Agent);
            // Everything left ends here, for example UnknownBinary and Archive, or ApplicationData
            // and Url on a rooted device.
            default:
                // Root is the only deciding factor here: Supported if rooted, Unavailable
                // otherwise.
                return rooted
                    ? new CategorySupport(t, SupportLevel.Supported, Loc.T("Owner-rooted: read from app databases."), RecoverHint.None)
                    : new CategorySupport(t, SupportLevel.Unavailable,
                        Loc.T("Needs an owner-rooted device or a local backup."), RecoverHint.None);
        }
    }

    /// <summary>Photos, videos, audio and documents.</summary>
    private static bool IsMedia(ArtifactType t) =>
        t is ArtifactType.Photo or ArtifactType.Video or ArtifactType.Audio or ArtifactType.Document;

    /// <summary>Storage cards: their files only, with the honest detail of each file kind.</summary>
    private static CategorySupport Storage(ArtifactType t)
    {
        // On a storage card, only the four media types are Supported; the platform's access level
        // and root state play no part.
        if (IsMedia(t))
            return new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Files on the card; deleted ones from an image of the card (Image this card), with their original names and folders where the card still records them."), RecoverHint.None);
        // These four kinds are Limited because only exported files of those formats are listed,
        // not decoded records.
        if (t is ArtifactType.Message or ArtifactType.Contact or ArtifactType.CalendarEvent or ArtifactType.Email)
            return new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Only exported files on the card (.vcf, .ics, .eml, .vmg); listed as files."), RecoverHint.None);
        // Every other category, including call log, chats, notes and device records, is
        // Unavailable for a card.
        return new CategorySupport(t, SupportLevel.Unavailable,
            Loc.T("A card holds files only; this kind of data lives in the phone's own memory."), RecoverHint.None);
    }

    /// <summary>What an imported source can give for a category.</summary>
    private static CategorySupport Imported(ImportedSourceKind kind, ArtifactType t) => kind switch
    {
        ImportedSourceKind.IosBackup => t switch
        {
            ArtifactType.Email => new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("iPhone backups do not include the Mail app's messages."), RecoverHint.None),
            ArtifactType.CallLog => new CategorySupport(t, SupportLevel.Limited,
                Loc.T("WhatsApp and Viber calls from any backup; phone call history only from an ENCRYPTED backup."), RecoverHint.None),
            ArtifactType.Location => new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Where photos and videos were taken."), RecoverHint.None),
            _ => new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Read from the backup, including deleted database records it still holds."), RecoverHint.None)
        },

        ImportedSourceKind.AndroidBackup => t is ArtifactType.Email or ArtifactType.Location
                                                or ArtifactType.DeviceSystemInfo
            ? new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("Android backups do not hold this."), RecoverHint.None)
            : new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Only from apps that allowed backup; many apps (WhatsApp, banking, Google apps) opt out."), RecoverHint.None),

        ImportedSourceKind.GoogleTakeout => t switch
        {
            ArtifactType.Message or ArtifactType.CallLog => new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("Google Takeout does not export SMS or call history."), RecoverHint.None),
            ArtifactType.ApplicationData or ArtifactType.DeviceSystemInfo or ArtifactType.MessengerChat =>
                new CategorySupport(t, SupportLevel.Unavailable,
                    Loc.T("Not part of a Takeout export."), RecoverHint.None),
            _ => new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Read from the export, if it was selected when the export was made."), RecoverHint.None)
        },

        ImportedSourceKind.LegacyPhoneBackup => t switch
        {
            ArtifactType.Contact or ArtifactType.CalendarEvent or ArtifactType.Message =>
                new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Read from the vCard / vMessage / vCalendar entries in the backup."), RecoverHint.None),
            _ when IsMedia(t) =>
                new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Found by their content inside Nokia .nbu / .nfb / .nfc backups."), RecoverHint.None),
            _ => new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("Feature-phone backups do not hold this."), RecoverHint.None)
        },

        ImportedSourceKind.BlackBerryBackup => IsMedia(t) || t is ArtifactType.Location or ArtifactType.DeviceSystemInfo
            ? new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("BlackBerry Desktop backups hold databases, not files."), RecoverHint.None)
            : new CategorySupport(t, SupportLevel.Limited,
                Loc.T("Readable text of each record; fields are not fully decoded, so check results by hand."), RecoverHint.None),

        // A BlackBerry 10 backup: its app archives and databases are read directly.
        ImportedSourceKind.BlackBerry10Backup => t switch
        {
            ArtifactType.Location or ArtifactType.DeviceSystemInfo =>
                new CategorySupport(t, SupportLevel.Unavailable,
                    Loc.T("Not read from a BlackBerry 10 backup."), RecoverHint.None),
            _ when IsMedia(t) =>
                new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Photos, videos, audio and documents stored in the backup's app archives."), RecoverHint.None),
            _ =>
                new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Decoded from the BlackBerry 10 backup's app databases, including the deleted records they still hold."), RecoverHint.None)
        },

        // A disk image: files with their names, folders and dates; app databases
        // only when the image holds an unencrypted Android file system.
        ImportedSourceKind.DiskImage => t switch
        {
            _ when IsMedia(t) => new CategorySupport(t, SupportLevel.Supported,
                Loc.T("FAT, exFAT or ext4 images (raw or E01): files with their original names, folders and dates, deleted ones included where the file system still records them; anything else is found by its content."), RecoverHint.None),
            ArtifactType.Location or ArtifactType.DeviceSystemInfo => new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("Not read from disk images."), RecoverHint.None),
            _ =>
                new CategorySupport(t, SupportLevel.Limited,
                    Loc.T("Only when the image holds an unencrypted (or decrypted) Android file system: then its app databases are decoded. Encrypted phone storage holds nothing readable."), RecoverHint.None)
        },
        ImportedSourceKind.FileSystemDump => t switch
        {
            ArtifactType.DeviceSystemInfo => new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("Not read from file system dumps."), RecoverHint.None),
            _ when IsMedia(t) => new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Every file of the dump, sorted by type. Deleted files themselves are not in a file system dump."), RecoverHint.None),
            _ =>
                new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Decoded from the phone's databases in the dump (iPhone or Android), including the deleted records they still hold."), RecoverHint.None)
        },

        // A Cellebrite report: records as it decoded them.
        ImportedSourceKind.CellebriteReport => IsMedia(t)
            ? new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Files the report includes; Cellebrite's own deleted marks are kept."), RecoverHint.None)
            : new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Records as Cellebrite decoded them, including the ones it marked deleted; not re-checked against the phone's databases."), RecoverHint.None),

        // Another tool's report (XRY, Oxygen, MOBILedit, AXIOM): records as that tool decoded them.
        ImportedSourceKind.XryReport or ImportedSourceKind.OxygenReport or ImportedSourceKind.MobileditReport or ImportedSourceKind.AxiomReport =>
            new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Records as the tool that made the report decoded them; not re-checked against the phone's databases."), RecoverHint.None),

        // An XRY container: its data is encrypted, so the case is listed with how to read it.
        ImportedSourceKind.XryContainer => ResultCategories.Of(t) == ArtifactType.ApplicationData
            ? new CategorySupport(t, SupportLevel.Limited,
                Loc.T("The case the container holds and how to read it: its data is encrypted by XRY; export it from XRY as a report and open that."), RecoverHint.None)
            : new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("An XRY container's data is encrypted by XRY; export it from XRY as a report and open that."), RecoverHint.None),

        // WhatsApp chats presented on their own, with the owner's key.
        ImportedSourceKind.WhatsAppBackup => t is ArtifactType.MessengerChat or ArtifactType.CallLog
            ? new CategorySupport(t, SupportLevel.Supported,
                Loc.T("Read with the owner's key (entered in the scan options); messages found only in older backups are marked as probably deleted."), RecoverHint.None)
            : new CategorySupport(t, SupportLevel.Unavailable,
                Loc.T("A WhatsApp chat backup holds messages and calls only."), RecoverHint.None),

        // A folder of opened files.
        _ => t is ArtifactType.MessengerChat or ArtifactType.CallLog
            ? new CategorySupport(t, SupportLevel.Limited,
                Loc.T("WhatsApp chats and calls from a copied WhatsApp folder's chat backups, with the owner's key."), RecoverHint.None)
            : IsMedia(t)
                ? new CategorySupport(t, SupportLevel.Supported,
                    Loc.T("Every file in the folder."), RecoverHint.None)
                : t is ArtifactType.Contact or ArtifactType.CalendarEvent or ArtifactType.Email
                    ? new CategorySupport(t, SupportLevel.Limited,
                        Loc.T("Exported files in the folder (.vcf, .ics, .eml), listed as files."), RecoverHint.None)
                    : new CategorySupport(t, SupportLevel.Unavailable,
                        Loc.T("A folder is listed file by file."), RecoverHint.None)
    };
}
