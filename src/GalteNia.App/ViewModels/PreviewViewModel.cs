namespace GalteNia.App.ViewModels;

/// <summary>
/// None and Other are zero, the value when unset.
/// </summary>
public enum PreviewKind { None, Loading, Image, Text, Media, Message, Document }

public enum FileKind { Other, Image, Text, Video, Audio, Document }
