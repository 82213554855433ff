/*
 * Describes a span of bytes by its starting offset and its length.
 */
namespace GalteNia.Core.Recovery;

public readonly record struct ByteRange(long Offset, long Length);
