using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;

namespace GalteNia.App.Services;

/// <summary>
/// Everything the UI shouldn't do itself: launching the user's file manager / browser / mail
/// client, and the pickers. Failures give a false result instead of an unhandled exception.
/// </summary>
public static class Shell
{
    public const string WebsiteUrl = "https://www.zalririo.com";
    public const string SupportEmail = "support@zalririo.com";
    public const string SupportUrl = "mailto:support@zalririo.com";
    public const string ActivationEmail = SupportEmail;
    public const string AccountUrl = "https://zalririo.com/galtenia/";

    /// <summary>Opens the folder <paramref name="path"/> in Explorer.</summary>
    public static bool OpenFolder(string path)
    {
        // Start only reports whether Explorer launched, not whether it found the path, so
        // existence is checked here.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        // Quoting keeps a path with spaces as a single argument.
        return Start("explorer.exe", "\"" + path + "\"");
    }

    /// <summary>Selects the file in Explorer.</summary>
    public static bool RevealFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        // Explorer opens the parent folder with this file highlighted; "/select," must be followed
        // immediately by the quoted path.
        return Start("explorer.exe", "/select,\"" + path + "\"");
    }

    /// <summary>Opens the file with the user's default app (a PDF, a photo…).</summary>
    public static bool OpenFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        return StartShell(path);
    }

    /// <summary>Hands a URL or <c>mailto:</c> to the default handler. Uses the shell API —
    /// <c>UseShellExecute</c> — because on .NET it is what accepts non-<c>http</c> schemes.</summary>
    public static bool OpenUrl(string url) => StartShell(url);

    /// <summary>Modern Explorer-style folder picker. Null if cancelled.</summary>
    public static string? PickFolder(string title, string? initial = null)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
            dialog.InitialDirectory = initial;
        // ShowDialog returns bool?, and null counts as cancelled. With no main window yet, the
        // dialog has no owner.
        return dialog.ShowDialog(Application.Current?.MainWindow) == true ? dialog.FolderName : null;
    }

    /// <summary>Modern Explorer-style file picker. Null if cancelled. <paramref name="filter"/> is
    /// the standard "Label|*.ext;*.ext2" form.</summary>
    public static string? PickFile(string title, string filter, string? initial = null)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        if (!string.IsNullOrWhiteSpace(initial))
        {
            // The initial path may name a file, in which case its folder is used. GetDirectoryName
            // returns null for a drive root, which leaves the dialog's own default.
            var dir = Directory.Exists(initial) ? initial : Path.GetDirectoryName(initial);
            if (dir != null && Directory.Exists(dir)) dialog.InitialDirectory = dir;
        }
        return dialog.ShowDialog(Application.Current?.MainWindow) == true ? dialog.FileName : null;
    }

    /// <summary>Save-file dialog with a suggested name; null if cancelled.</summary>
    public static string? PickSaveFile(string title, string fileName, string filter)
    {
        // With OverwritePrompt on, a returned existing path is one the user has already agreed to
        // replace.
        var dialog = new SaveFileDialog { Title = title, FileName = fileName, Filter = filter, AddExtension = true, OverwritePrompt = true };
        return dialog.ShowDialog(Application.Current?.MainWindow) == true ? dialog.FileName : null;
    }

    /// <summary>Puts text on the clipboard. Returns false if another app holds it.</summary>
    public static bool CopyText(string text)
    {
        // Clipboard.SetText throws COMException while another process has the clipboard open.
        try { Clipboard.SetText(text); return true; }
        catch (System.Runtime.InteropServices.COMException) { return false; }
    }

    // No shell: the executable is started directly — no cmd.exe, so no quoting surprises.
    private static bool Start(string exe, string args)
    {
        try
        {
            // The handle is released at once; the launched process is neither awaited nor tracked.
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool StartShell(string target)
    {
        try
        {
            // Process.Start can return null when an already-running handler takes the request,
            // which is still a success.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
