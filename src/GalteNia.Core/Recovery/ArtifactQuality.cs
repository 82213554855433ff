namespace GalteNia.Core.Recovery;

// tier shown alongside every recovered item: how the item was retrieved and how much of
// its source bytes could still be verified
public enum ArtifactQuality
{
    // a live, fully-decoded row
    Verified,

    // row rebuilt from carved fragments: the text is known whole, but ids and
    // timestamps had to be synthesized and may be wrong
    Reconstructed,

    // carved bytes that did not decode cleanly
    Partial,

    // bytes recovered but the region or format reports a problem
    Damaged,

    // listed but never copied
    NotCopied,

    // no way to check integrity
    Unchecked,
}
