namespace GalteNia.Core.Recovery;

/// <summary>The name a person knows an app or account by, from the package or account id the phone records.</summary>
public static class AppNames
{
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["com.whatsapp"] = "WhatsApp", ["com.whatsapp.w4b"] = "WhatsApp Business",
        ["org.telegram.messenger"] = "Telegram", ["com.viber.voip"] = "Viber", ["jp.naver.line.android"] = "LINE",
        ["kik.android"] = "Kik", ["org.thoughtcrime.securesms"] = "Signal", ["com.instagram.android"] = "Instagram",
        ["com.facebook.orca"] = "Messenger", ["com.facebook.katana"] = "Facebook", ["com.tencent.mm"] = "WeChat",
        ["com.snapchat.android"] = "Snapchat", ["com.skype.raider"] = "Skype", ["com.discord"] = "Discord",
        ["com.google.android.apps.messaging"] = "Messages", ["com.android.mms"] = "Messages",
        ["com.samsung.android.messaging"] = "Samsung Messages", ["com.android.providers.telephony"] = "Messages",
        ["com.google"] = "Google", ["com.google.android.gm"] = "Gmail", ["com.android.chrome"] = "Chrome",
        ["com.android.exchange"] = "Exchange", ["com.osp.app.signin"] = "Samsung account",
        ["vnd.sec.contact.phone"] = "Phone", ["vnd.sec.contact.sim"] = "SIM",
    };

    /// <summary>
    /// The label for a package or account type; a value without a dot is already a label and is
    /// returned as it is. Null for an empty value or a package this table does not know.
    /// </summary>
    public static string? Of(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        id = id.Trim();
        if (Known.TryGetValue(id, out var name)) return name;
        return id.Contains('.') ? null : id;
    }
}
