namespace GalteNia.Core.Abstractions;

public sealed class AppCloneResult
{
    public List<string> AppsInstalled { get; } = []; // package ids
    /// <summary>
    /// Each entry holds an id and a reason as text, not structured data.
    /// </summary>
    public List<string> Skipped { get; } = []; // "id — reason"
}
