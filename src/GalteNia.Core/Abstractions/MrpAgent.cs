namespace GalteNia.Core.Abstractions;

/// <summary>
/// The MRP-Agent: the app package we ship and the protocol and version it speaks.
/// </summary>
public static class MrpAgent
{
    /// <summary>
    /// The display name for the agent.
    /// </summary>
    public const string Name = "MRP-Agent";

    /// <summary>The agent wire protocol version.</summary>
    public const int Protocol = 1;

    /// <summary>The version code of the bundled agent APK.</summary>
    public const int BundledVersionCode = 7;

    /// <summary>
    /// The Android package name of the agent.
    /// </summary>
    public const string Package = "in.dravovia.galtenia.companion";
}
