namespace GalteNia.Licensing;

/// <summary>
/// The URL-safe base64 alphabet without padding, used inside license tokens and update
/// manifests. A malformed string throws <see cref="FormatException"/>.
/// </summary>
public static class Base64Url
{
    public static string Encode(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    public static byte[] Decode(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);
}
