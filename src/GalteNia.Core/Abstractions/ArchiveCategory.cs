namespace GalteNia.Core.Abstractions;

/// <summary>
/// Messages is the zero value, so an unset category reads as Messages, not as none.
/// </summary>
public enum ArchiveCategory
{
    Messages,
    CallLogs,
    Contacts,
    Media,
    Database,
    File,
}
