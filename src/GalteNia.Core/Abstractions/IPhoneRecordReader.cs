using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteNia.Core.Common;

namespace GalteNia.Core.Abstractions;

// exports the device's phone records of the given kinds into a directory
public interface IPhoneRecordReader
{
    /// <summary>
    /// kinds are plain strings, so an unknown kind is not caught at compile time.
    /// </summary>
    Task<Result<PhoneRecordExport>> ExportRecordsAsync(string directory, IReadOnlyCollection<string> kinds,
        CancellationToken ct = default);
}
