namespace GalteNia.Core.Abstractions;

/// <summary>What <see cref="IPhoneRecordReader.ExportRecordsAsync"/> wrote, and the kinds the phone did not give.</summary>
public sealed record PhoneRecordExport(string Directory, IReadOnlyList<string> Problems);
