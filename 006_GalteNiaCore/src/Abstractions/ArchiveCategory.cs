namespace GalteNia.Core.Abstractions;

/// <summary>
/// Chats is the zero value, so an unset category reads as Chats, not as none.
/// </summary>
public enum ArchiveCategory
{
    Chats,
    CallLogs,
    Contacts,
    Media,
    Databases,
    Files,
}
