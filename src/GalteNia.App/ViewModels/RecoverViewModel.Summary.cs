/*
 * Turns a finished recover pass into its summary page and handles the commands on that page.
 * BuildSummary reads the shared queue and the destination folder, then fills the saved groups, the
 * hero thumbnails, the failure count and the list of readable copies it finds on disk. The page's
 * commands open those copies or folders, navigate away, resume a failed pass through
 * StartRecoveryAsync with the resume flag set, or reset the queue for another pass. AddLog keeps
 * the activity log newest first.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Recovery;
using GalteNia.Core;
using GalteNia.Data;
using GalteNia.Devices;
using GalteNia.Engine;
using GalteNia.Extraction;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The recover flow: pick a device, pick the data, then recover it to a chosen
/// folder, with a per-item progress and failure list.
/// </summary>
public sealed partial class RecoverViewModel : ObservableObject, IPageBack
{
    /// <summary>Builds the closing summary of the saved files.</summary>
    internal void BuildSummary(string dest)
    {
        // Only completed items count towards the summary; every group, thumbnail and readable-copy
        // count below is taken from this list.
        var done = _queue.Where(q => q.Status == RecoverStatus.Completed).ToList();

        // Saved files by kind, in the order of the result categories.
        SavedGroups.Clear();
        // Groups are sorted by the category's rank from ResultCategories.Order, not
        // alphabetically, so the summary lists kinds in the same order as the results.
        foreach (var g in done.GroupBy(q => q.Category).OrderBy(g => ResultCategories.Order(g.Key)))
        {
            // Each group gets its item count, how many of those were deleted, and up to three
            // preview paths that still exist on disk and have a picture extension.
            SavedGroups.Add(new RecoveredGroup(
                g.Key, g.Count(), g.Count(q => q.Model.WasDeleted),
                g.Select(q => q.RecoveredPath)
                 .Where(p => p is not null && File.Exists(p) && IsPicture(p!))
                 .Take(3).ToList()!));
        }
        // Raise it once, so the bindings over the group's columns update.
        OnPropertyChanged(nameof(SavedGroupColumns));

        // The hero strip takes the first three existing pictures across all completed items,
        // whatever their group.
        HeroThumbs.Clear();
        foreach (var p in done.Select(q => q.RecoveredPath)
                             .Where(p => p is not null && File.Exists(p) && IsPicture(p))
                             .Take(3))
            HeroThumbs.Add(p!);

        // For example, 2 failed items plus 1 non-empty problem with a Failed outcome gives 2 + 1 -
        // 1 = 2.
        FailedCount = _queue.Count(q => q.Status == RecoverStatus.Failed)
                    + Problems.Count(p => p.Length > 0) - (Outcome == RecoverOutcome.Failed ? 1 : 0);
        // The subtraction can go below zero, for example with no failures or problems but a Failed
        // outcome, so the count is clamped.
        if (FailedCount < 0) FailedCount = 0;

        // The files this pass wrote that can be opened, beside their raw downloads.
        ReadableCopies.Clear();
        // An IO or access error stops the scan quietly, and any copies added before it stay in the
        // list.
        try
        {
            var vcard = System.IO.Path.Combine(dest, "Contacts.vcf");
            if (File.Exists(vcard))
                ReadableCopies.Add(new ReadableCopy(
                    "Contacts.vcf", Loc.F("{0:N0} contacts", done.Count(q => q.Type == ArtifactType.Contact)),
                    ArtifactType.Contact, vcard));
            var cal = System.IO.Path.Combine(dest, "Calendar.ics");
            if (File.Exists(cal))
                ReadableCopies.Add(new ReadableCopy(
                    "Calendar.ics", Loc.F("{0:N0} events", done.Count(q => q.Type == ArtifactType.CalendarEvent)),
                    ArtifactType.CalendarEvent, cal));
            var conversations = System.IO.Path.Combine(dest, "Conversations");
            if (Directory.Exists(conversations))
                ReadableCopies.Add(new ReadableCopy(
                    Loc.Label("Conversations"),
                    Loc.F("{0:N0} chat pages", Directory.GetFiles(conversations, "*.html", SearchOption.AllDirectories).Length),
                    ArtifactType.MessengerChat, conversations));
            var xlsx = System.IO.Path.Combine(dest, "Records.xlsx");
            if (File.Exists(xlsx))
                ReadableCopies.Add(new ReadableCopy(
                    "Records.xlsx", Loc.F("{0:N0} records, a sheet per kind", done.Count(q => q.IsRecord)),
                    ArtifactType.Photo, xlsx));
            // For each table, a PDF is listed in preference to the HTML version, and at most one
            // of the two is listed.
            foreach (var (name, kind) in new[] {
                         ("Call log", ArtifactType.CallLog), ("Contacts", ArtifactType.Contact),
                         ("Messages", ArtifactType.Message), ("Chats", ArtifactType.MessengerChat) })
            {
                var pdf = System.IO.Path.Combine(dest, name + ".pdf");
                var html = System.IO.Path.Combine(dest, name + ".html");
                if (File.Exists(pdf))
                    ReadableCopies.Add(new ReadableCopy(name + ".pdf", Loc.T("Printable table"), kind, pdf));
                else if (File.Exists(html))
                    ReadableCopies.Add(new ReadableCopy(name + ".html", Loc.T("Printable table"), kind, html));
            }
            // The row count leaves out the first line as a header; Math.Max keeps an empty file at
            // 0 instead of -1.
            var manifest = System.IO.Path.Combine(dest, "manifest.csv");
            if (File.Exists(manifest))
                ReadableCopies.Add(new ReadableCopy(
                    "manifest.csv", Loc.F("{0:N0} rows", Math.Max(0, File.ReadLines(manifest).Count() - 1)),
                    ArtifactType.Photo, manifest));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Whether the file is a picture, judged by its extension.</summary>
    private static bool IsPicture(string path)
    {
        if (path is null) return false;
        // The comparison ignores case, so ".JPG" and ".Heic" both match.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".webp" or ".heic" or ".tiff";
    }

    /// <summary>Opens a readable copy: a folder is opened, a file is shown in its folder.</summary>
    [RelayCommand]
    private void OpenReadable(ReadableCopy? copy)
    {
        // A null copy is ignored; a path that is neither an existing folder nor a file still goes
        // to RevealFile.
        if (copy is null) return;
        if (Directory.Exists(copy.Path))
            Shell.OpenFolder(copy.Path);
        else
            Shell.RevealFile(copy.Path);
    }

    [RelayCommand] private void GoHome() => _state.Navigate(Page.Home);
    [RelayCommand] private void GoTransfer() => _state.OpenTool(ToolKind.AppTransfer);
    [RelayCommand] private void OpenDestination() => Shell.OpenFolder(DestinationPath);
    [RelayCommand] private void OpenReport() => Shell.OpenFile(ReportPath);

    /// <summary>
    /// Resume only after the pass failed (the device left mid-copy), and only while items are still queued.
    /// </summary>
    private bool CanResume => Outcome is RecoverOutcome.Failed && _queue.Count > 0;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private async Task ResumeRecoveryAsync()
    {
        // The flag is on only while StartRecoveryAsync runs, and finally clears it even if that
        // call throws.
        _resuming = true;
        try { await StartRecoveryAsync(); }
        finally { _resuming = false; }
    }

    [RelayCommand]
    private void RecoverMore()
    {
        // Every queued item goes back to Waiting and the destination is cleared, so the next pass
        // starts with no prior results.
        foreach (var q in _queue) q.Status = RecoverStatus.Waiting;
        DestinationPath = "";
        Step = _all.Count > 0 ? RecoverStep.Browse : RecoverStep.Empty;
    }

    private void AddLog(string text, LogKind kind, string? detail = null)
    {
        // New entries go to the top; once there are more than 500, the oldest are dropped from the
        // end.
        Log.Insert(0, new LogEntry(DateTime.Now, UserText.Plain(text), kind, UserText.Detail(detail)));
        while (Log.Count > 500) Log.RemoveAt(Log.Count - 1);
    }
}
