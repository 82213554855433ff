/*
 * Declares a carver that streams CarvedFile records from a source stream into an output directory
 * and reports scanned bytes. CarveOptions only supplies an optional memory pool.
 */
namespace GalteNia.Core.Abstractions;

public interface IFileCarver
{
    IReadOnlyCollection<string> SupportedTypes { get; }
    IAsyncEnumerable<CarvedFile> CarveAsync(Stream source, string outputDirectory, CarveOptions options,
        IProgress<long>? bytesScanned = null, CancellationToken ct = default);
}

public sealed record CarveOptions(System.Buffers.MemoryPool<byte>? MemoryPool = null);
public sealed record CarvedFile(string Path, string Type, long Size, string? Md5 = null);
