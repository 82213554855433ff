/*
 * Defines the fixed list of result categories, the subset shown in raw scans, and how any artifact
 * type or artifact folds into one of them. Of maps types outside the recognised range to
 * ApplicationData and lifts a Message from a chat app into MessengerChat. Name, Order, TypesIn and
 * ShownIn all fold their input through Of first, so callers may pass either a type or a category.
 * Chat apps are recognised by finding listed words as whole tokens in the lowercased app string.
 */
namespace GalteNia.Core.Recovery;

public static class ResultCategories
{
    /// <summary>
    /// The position of each entry here is the sort key that Order returns.
    /// </summary>
    public static readonly global::System.Collections.Generic.IReadOnlyList<ArtifactType> All = new global::System.Collections.ObjectModel.ReadOnlyCollection<ArtifactType>(new ArtifactType[9]
    {
        ArtifactType.Photo,
        ArtifactType.Video,
        ArtifactType.Audio,
        ArtifactType.Document,
        ArtifactType.MessengerChat,
        ArtifactType.Contact,
        ArtifactType.CallLog,
        ArtifactType.Message,
        ArtifactType.ApplicationData
    });

    public static readonly global::System.Collections.Generic.IReadOnlyList<ArtifactType> RawScan = new global::System.Collections.ObjectModel.ReadOnlyCollection<ArtifactType>(new ArtifactType[4]
    {
        ArtifactType.Photo,
        ArtifactType.Video,
        ArtifactType.Audio,
        ArtifactType.Document
    });

    private static readonly string[] ChatApps = new string[21]
    {
        "whatsapp",
        "telegram",
        "signal",
        "thoughtcrime",
        "instagram",
        "messenger",
        "facebook.orca",
        "viber",
        "wechat",
        "tencent.mm",
        "line",
        "skype",
        "snapchat",
        "discord",
        "kik",
        "imo",
        "threema",
        "wire",
        "element",
        "hike",
        "botim"
    };

    public static global::System.Collections.Generic.IReadOnlyList<ArtifactType> For(ScanMode mode)
    {
        if (mode != ScanMode.Raw)
        {
            return All;
        }

        return RawScan;
    }

    public static bool ShownIn(ScanMode mode, ArtifactType category)
    {
        // Outside raw mode every category is shown; in raw mode only the media and document
        // categories are shown.
        return mode != ScanMode.Raw || global::System.Linq.Enumerable.Contains(RawScan, Of(category));
    }

    public static ArtifactType Of(ArtifactType type)
    {
        ArtifactType category;
        // The unsigned cast keeps underlying values 1 to 7 and turns 0, which wraps, and anything
        // above 7 into ApplicationData, unless the value is MessengerChat.
        if ((uint)(type - 1) > 6u && type != ArtifactType.MessengerChat)
        {
            category = ArtifactType.ApplicationData;
        }
        else
        {
            category = type;
        }

        return category;
    }

    public static ArtifactType Of(RecoveredArtifact artifact)
    {
        // Only the artifact overload looks at the source app, so a Message type alone never folds
        // into MessengerChat.
        if (artifact.Type != ArtifactType.Message || !IsChatApp(artifact.SourceApp))
        {
            return Of(artifact.Type);
        }

        return ArtifactType.MessengerChat;
    }

    public static string Name(ArtifactType category)
    {
        string name;
        switch (Of(category))
        {
            case ArtifactType.Photo: name = "Photos"; break;
            case ArtifactType.Video: name = "Videos"; break;
            case ArtifactType.Audio: name = "Audio"; break;
            case ArtifactType.Document: name = "Documents"; break;
            case ArtifactType.MessengerChat: name = "Chats"; break;
            case ArtifactType.Contact: name = "Contacts"; break;
            case ArtifactType.CallLog: name = "Call Logs"; break;
            case ArtifactType.Message: name = "Messages"; break;
            default: name = "Application Data"; break;
        }

        return name;
    }

    public static int Order(ArtifactType category)
    {
        for (int index = 0; index < All.Count; index++)
        {
            if (All[index] == Of(category))
            {
                return index;
            }
        }

        // A category that matches nothing here sorts after every listed one.
        return All.Count;
    }

    public static global::System.Collections.Generic.IEnumerable<ArtifactType> TypesIn(ArtifactType category)
    {
        // This returns every enum value sharing the folded category; for ApplicationData that
        // includes all values outside the recognised range.
        return global::System.Linq.Enumerable.Where(global::System.Enum.GetValues<ArtifactType>(), t => Of(t) == Of(category));
    }

    public static bool IsChatApp(string? app)
    {
        if (string.IsNullOrWhiteSpace(app))
        {
            return false;
        }

        string lower = app.ToLowerInvariant();
        foreach (string candidate in ChatApps)
        {
            // A hit counts only when it stands between non-alphanumeric characters or string ends,
            // so "my.line.app" matches while "pipeline" does not.
            int hit = lower.IndexOf(candidate, System.StringComparison.Ordinal);
            while (hit >= 0)
            {
                bool leftBoundary = hit == 0 || !char.IsLetterOrDigit(lower[hit - 1]);
                int end = hit + candidate.Length;
                bool rightBoundary = end == lower.Length || !char.IsLetterOrDigit(lower[end]);
                if (leftBoundary && rightBoundary)
                {
                    return true;
                }

                // The search restarts one past the failed hit so later occurrences are still
                // tried. In "pipeline.line", the hit at 4 fails because 'e' precedes it, and the
                // hit at 9 passes.
                hit = lower.IndexOf(candidate, hit + 1, System.StringComparison.Ordinal);
            }
        }

        return false;
    }
}
