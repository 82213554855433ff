/*
 * Holds the state of a wait dialog while an agent on the phone copies chosen data categories. The
 * constructor makes one row per category key, and each row starts out waiting for Allow. Each
 * Update call maps the status state string to a phase. The phase drives the Heading and Line texts
 * and then refreshes the rows whose keys the status reports. Skip closes the dialog with a false
 * result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;

namespace GalteNia.App.ViewModels;

public sealed partial class AgentWaitViewModel : ObservableObject
{
    private readonly DialogService _dialogs;

    /// <summary>
    /// Heading and Line are computed from Phase, so a change to Phase also raises change notices
    /// for both of them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Heading), nameof(Line))]
    private AgentWaitPhase _phase = AgentWaitPhase.AskingForAllow;

    public ObservableCollection<AgentWaitRow> Rows { get; } = [];

    public AgentWaitViewModel(
        DialogService dialogs, string deviceName, IReadOnlyList<string> categories)
    {
        _dialogs = dialogs;
        DeviceName = deviceName;
        // Each key gets its own row, so a repeated key gives two rows, and a key that Label does
        // not know shows up raw as its title.
        foreach (var key in categories)
            Rows.Add(new AgentWaitRow { Key = key, Title = Label(key),
                Detail = Localization.Loc.T("Waiting for Allow") });
    }

    public string DeviceName { get; }
    public string CategoryLine => string.Join(", ", Rows.Select(r => r.Title));

    public string Heading => Phase switch
    {
        AgentWaitPhase.Copying => Localization.Loc.Label("Copying On The Phone"),
        AgentWaitPhase.Done => Localization.Loc.Label("Copy Done"),
        AgentWaitPhase.Declined => Localization.Loc.Label("Not Allowed On The Phone"),
        _ => Localization.Loc.Label("Please Allow On The Phone"),
    };

    public string Line => Phase switch
    {
        AgentWaitPhase.Copying => Localization.Loc.T(
            "Keep the phone unlocked. The scan starts when the copy is done."),
        AgentWaitPhase.Done => Localization.Loc.T("The scan starts now."),
        AgentWaitPhase.Declined => Localization.Loc.T(
            "The scan goes on without these items."),
        _ => Localization.Loc.F("Tap Allow on {0}. The scan waits for it.", DeviceName),
    };

    public void Update(AgentStatus s)
    {
        // Any state string other than the four named ones counts as Copying. Both "complete" and
        // "failed" map to Done, so the heading reads Copy Done even after a failure.
        Phase = s.State switch
        {
            "waiting" => AgentWaitPhase.AskingForAllow,
            "declined" => AgentWaitPhase.Declined,
            "complete" or "failed" => AgentWaitPhase.Done,
            _ => AgentWaitPhase.Copying,
        };

        foreach (var row in Rows)
        {
            // A row whose key the status leaves out keeps its last state and detail.
            if (!s.Categories.TryGetValue(row.Key, out var cat)) continue;

            // Until the owner allows, every row shows the same plain wait.
            row.State = Phase == AgentWaitPhase.AskingForAllow ? "pending" : cat.Status;
            // "pending" and any status not named here fall to the default text. A missing count
            // shows as 0 copied.
            row.Detail = row.State switch
            {
                "running" => Localization.Loc.T("Copying…"),
                "done" => Localization.Loc.F("{0:N0} copied", cat.Count ?? 0),
                "skipped" => Localization.Loc.T("Not allowed"),
                "failed" => Localization.Loc.T("Could not be read"),
                _ => Phase == AgentWaitPhase.AskingForAllow
                    ? Localization.Loc.T("Waiting for Allow")
                    : Localization.Loc.T("Waiting"),
            };
        }
    }

    [RelayCommand]
    private void Skip() => _dialogs.Close(result: false);

    private static string Label(string key) => key switch
    {
        "contacts" => Localization.Loc.Label("Contacts"),
        "calls" => Localization.Loc.Label("Call Logs"),
        "sms" => Localization.Loc.Label("Messages"),
        "mms" => Localization.Loc.Label("Picture Messages"),
        "calendar" => Localization.Loc.Label("Calendar"),
        "media" => Localization.Loc.Label("Photos"),
        _ => key,
    };
}

/// <summary>One data category while the agent copies it on the phone.</summary>
public sealed partial class AgentWaitRow : ObservableObject
{
    public required string Key { get; init; }
    public required string Title { get; init; }

    /// <summary>
    /// This stays "pending" until an Update reports this row's key.
    /// </summary>
    [ObservableProperty] private string _state = "pending";
    [ObservableProperty] private string _detail = "";
}
