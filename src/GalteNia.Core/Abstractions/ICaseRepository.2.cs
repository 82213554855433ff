using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

/// <summary>
/// Persists case metadata + scan findings (SQLite). Read-only recovery never writes raw
/// evidence here — only normalized artifacts and provenance rows.
/// </summary>
public interface ICaseRepository
{
    /// <summary>
    /// Must run before the other calls; calling it again leaves an existing schema in place.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default); // create schema if absent
    Task<string> CreateCaseAsync(string name, string operatorName, CancellationToken ct = default);
    Task SaveResultAsync(string caseId, RecoveryResult result, CancellationToken ct = default);
    Task<IReadOnlyList<(string Id, string? Name, DateTimeOffset CreatedUtc)>> ListCasesAsync(CancellationToken ct = default);
}
