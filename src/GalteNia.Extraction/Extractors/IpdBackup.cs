using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace GalteNia.Extraction.Extractors;

/// <summary>One record of an IPD backup: its database id, record id and fields.</summary>
public sealed record IpdRecord(int DatabaseId, uint UniqueId, IReadOnlyList<(byte Type, byte[] Data)> Fields);

/// <summary>Parsed IPD backup.</summary>
public sealed record IpdBackup(int Version, IReadOnlyList<string> Databases, IReadOnlyList<IpdRecord> Records, string? Problem);
