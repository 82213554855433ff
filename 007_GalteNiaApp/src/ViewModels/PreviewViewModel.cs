namespace GalteNia.App.ViewModels;

/// <summary>
/// None is zero in both enums, the value when unset.
/// </summary>
public enum PreviewKind { None, Loading, Image, Text, Media, Message, Document }

public enum FileKind { None, Image, Text, Video, Audio, Document }
