namespace GalteNia.Engine.Carving;

/// <summary>
/// How a carver determines a file's byte length once its header has been matched.
/// </summary>
public enum FooterStrategy
{
    Footer,

    BoxLength,

    MaxLength,

    Segments,

    Chunks,

    Pages,

    HeaderLength,
}
