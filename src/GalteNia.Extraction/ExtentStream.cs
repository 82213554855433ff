namespace GalteNia.Extraction;

/// <summary>
/// A read-only, seekable view of a file that lies in scattered runs of a larger stream, read as
/// one contiguous file. The stream underneath is not disposed with the view.
/// </summary>
public sealed class ExtentStream(Stream inner, IReadOnlyList<GalteNia.Core.Recovery.ByteRange> extents)
    : GalteNia.Engine.Dumps.RangeStream(inner, extents, leaveOpen: true);
