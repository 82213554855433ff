namespace GalteNia.Engine.Backups;

/// <summary>
/// Resolver for NSKeyedArchiver-encoded plists: a property list whose root is
/// <c>{ $version, $archiver, $top, $objects }</c> and whose every value is a
/// flat <c>$objects</c> array index.
///
/// This is a flat graph walk (<see cref="Resolve"/>), not a generic NSKeyedArchiver engine.
/// </summary>
public sealed class NsKeyedArchive
{
    private readonly List<object?> _objects;

    public Dictionary<string, object?> Root { get; }

    private NsKeyedArchive(List<object?> objects, Dictionary<string, object?> root)
    {
        _objects = objects;
        Root = root;
    }

    /// <summary>Resolves a parsed property list as a keyed archive, or null when it isn't one.</summary>
    public static NsKeyedArchive? TryOpen(object? plist)
    {
        if (plist is not Dictionary<string, object?> dict
            || dict.GetValueOrDefault("$objects") is not List<object?> objects
            || dict.GetValueOrDefault("$top") is not Dictionary<string, object?> top)
        {
            return null;
        }

        object? root = top.GetValueOrDefault("root");
        // $top.root is normally a UID into $objects, but an inline root value is also accepted.
        object? resolved = root is PlistUid uid && uid.Value < (ulong)objects.Count
            ? objects[(int)uid.Value]
            : root;

        // Only a dictionary root qualifies, so plain plists that happen to contain $objects are
        // not opened.
        return resolved is Dictionary<string, object?> rootDict ? new NsKeyedArchive(objects, rootDict) : null;
    }

    /// <summary>
    /// Resolves a property-list value to its target object: a UID is an index into
    /// <c>$objects</c>; anything else is returned as-is (inline scalars).
    /// </summary>
    public object? Resolve(object? value) => value is PlistUid uid && uid.Value < (ulong)_objects.Count
        ? _objects[(int)uid.Value]
        : value;

    /// <summary>Resolved value of an archive-root key.</summary>
    public object? Get(string key) => Resolve(Root.GetValueOrDefault(key));
}
