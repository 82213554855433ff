/*
 * Tools AppState can open, Hub being the tools overview.
 */
namespace GalteNia.App.ViewModels;

public enum ToolKind { Hub, StorageBrowser, Companion, AppTransfer, Backup, PhoneTransfer, Archive }
