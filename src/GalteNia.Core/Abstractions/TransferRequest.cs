/*
 * A device-to-device transfer request (source, destination, category filter, optional case) and a
 * result that accumulates item and byte counts plus skipped entries.
 */
namespace GalteNia.Core.Abstractions;

public sealed class TransferRequest
{
    public required string SourceDeviceId { get; init; }
    public required string DestinationDeviceId { get; init; }
    public HashSet<ArtifactType> Categories { get; init; } = []; // empty = everything
    public string? CaseId { get; init; }
}

public sealed class TransferResult
{
    public int ItemsTransferred { get; set; }
    public long BytesTransferred { get; set; }
    public List<string> Skipped { get; } = [];
}
