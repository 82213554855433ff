namespace GalteNia.Extraction;

/// <summary>How a message body is held when no plain column carries it (see <see cref="ColumnMap"/>).</summary>
public enum BodyFormat
{
    Text,
    /// <summary>Telegram's TL-serialised message in the <c>data</c> blob (<see cref="AppParsers.ChatBlobText.Telegram"/>).</summary>
    TelegramTl,
    /// <summary>Instagram's JSON message cell (<see cref="AppParsers.ChatBlobText.Instagram"/>).</summary>
    InstagramJson,
}
