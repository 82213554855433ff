namespace GalteNia.App.ViewModels;

// One row of the analysis partition table. A record, not a class: nothing mutates it.
public sealed record PartitionRow(
    string Name, string Size, string FileSystem, string Entropy,
    string Encryption, string State, string Note, string Severity);

// One row of the analysis key/identity summary.
public sealed record KeyRow(string Kind, string Id, string Length, string Fingerprint);
