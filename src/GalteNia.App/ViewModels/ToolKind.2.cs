namespace GalteNia.App.ViewModels;

/// <summary>Which tool the Tools page shows; Hub is the tile overview.</summary>
public enum ToolKind { Hub, StorageBrowser, Companion, AppTransfer, Backup, PhoneTransfer }
