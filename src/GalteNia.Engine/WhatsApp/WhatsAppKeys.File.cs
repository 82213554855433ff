using System.Text;
using GalteNia.Core.Common;

namespace GalteNia.Engine.WhatsApp;

public static partial class WhatsAppKeys
{
    /// <summary>
    /// What a key file holds: the 32 key bytes alone, the phone's own key file (a serialized
    /// byte array whose last 32 bytes are the key), or the key written as 64 hex digits. The
    /// answer is the same pair as <see cref="FromText"/> gives.
    /// </summary>
    public static Result<IReadOnlyList<byte[]>> FromFile(string path)
    {
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Fail<IReadOnlyList<byte[]>>($"The WhatsApp key file could not be read ({ex.Message}).");
        }

        // A key saved as text is read as its digits.
        if (data.Length >= 64 && data.All(b => b is (byte)'\n' or (byte)'\r' or (byte)'\t' or (byte)' ' or (byte)'-' || b < 0x80 && Uri.IsHexDigit((char)b)))
            return FromText(Encoding.ASCII.GetString(data));
        if (data.Length < 32)
            return Result.Fail<IReadOnlyList<byte[]>>($"The WhatsApp key file holds {data.Length} bytes; a key is 32.");

        byte[] key = data[^32..];
        return Result.Ok<IReadOnlyList<byte[]>>([DeriveCrypt15(key), key]);
    }
}
