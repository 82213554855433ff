using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

// pulls recognizable files out of a raw stream by their signatures
public interface IFileCarver
{
    /// <summary>
    /// String names, exposed read-only, so callers can check a type before carving but cannot add
    /// one.
    /// </summary>
    IReadOnlyCollection<string> SupportedTypes { get; }

    // streams carved candidates as they're found so a huge carve doesn't sit in memory
    IAsyncEnumerable<CarvedFile> CarveAsync(Stream source, string outputDirectory,
        CarveOptions options, IProgress<long>? bytesScanned = null, CancellationToken ct = default);
}
