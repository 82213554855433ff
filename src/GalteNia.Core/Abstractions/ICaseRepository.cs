/*
 * Stores cases and their results; CreateCaseAsync returns the case id string that SaveResultAsync
 * later takes as caseId.
 */
using GalteNia.Core.Recovery;

namespace GalteNia.Core.Abstractions;

// keeps cases and their past results around
public interface ICaseRepository
{
    Task InitializeAsync(CancellationToken ct = default);

    Task<string> CreateCaseAsync(string name, string operatorName, CancellationToken ct = default);

    Task SaveResultAsync(string caseId, RecoveryResult result, CancellationToken ct = default);

    /// <summary>
    /// Each entry carries a case's id, name and creation time.
    /// </summary>
    Task<IReadOnlyList<(string Id, string Name, DateTimeOffset Created)>> ListCasesAsync(CancellationToken ct = default);
}
