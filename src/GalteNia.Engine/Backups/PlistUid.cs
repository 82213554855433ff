namespace GalteNia.Engine.Backups;

/// <summary>A property-list UID (binary <c>0x8_</c> object, or an XML <c>CF$UID</c> dictionary): an index
/// into an NSKeyedArchiver <c>$objects</c> array.</summary>
public readonly record struct PlistUid(ulong Value);
