namespace GalteNia.Extraction.Parsers;

/// <summary>One PIM property: a name, its parameter set, and its value.</summary>
public sealed record PimProperty(string Name, IReadOnlyDictionary<string, string> Params, string Value);
