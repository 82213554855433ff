/*
 * Builds the help page's device library by grouping catalog search results into rows and filtering
 * the known device families with the same search text. Both lists are rebuilt on every change to
 * LibrarySearch, and the constructor runs that rebuild once so the page opens already filled.
 * Commands pass paths and URLs to Shell to open files, folders and links. Diagnostics export
 * bundles the app's log folder into Documents and then reveals the bundle. OemGuide builds its
 * per-brand Android setup text once, when the type is first used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNia.App.Localization;
using GalteNia.App.Services;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Common;
using GalteNia.Data;
using Serilog;

namespace GalteNia.App.ViewModels;

/// <summary>
/// The Help &amp; About page: recovery guide tabs, the device library, the open-source
/// acknowledgements, and diagnostics export.
/// </summary>
public sealed partial class HelpViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly IDeviceCatalog _catalog;

    public HelpViewModel(AppState state, LicenseManager license, IDeviceCatalog catalog, UpdateService updates)
    {
        _state = state;
        Updates = updates;
        _catalog = catalog;
        License = license;
        // The search field is already initialised to an empty string, so this first pass lists
        // whatever the catalog returns for an empty query.
        RefreshLibrary();
    }

    [ObservableProperty]
    private int _tab;

    /// <summary>Supported device models, grouped and live-filtered.</summary>
    public ObservableCollection<LibraryRow> Library { get; } = new();

    /// <summary>Known device families.</summary>
    private readonly IReadOnlyList<DeviceFamily> _families = DeviceFamilies.Load();

    public ObservableCollection<DeviceFamily> Families { get; } = new();

    /// <summary>Grouped profile count; constant per run, and RefreshLibrary fires on every keystroke.</summary>
    private int? _modelCount;

    private void RefreshLibrary()
    {
        Library.Clear();
        // Rows are cleared and re-added rather than replaced, because Library is a get-only
        // collection that bindings hold by reference.
        foreach (LibraryRow row in LibraryRow.Group(_catalog.Search(LibrarySearch)))
        {
            Library.Add(row);
        }

        // The total is computed only once, from grouped catalog entries, so both numbers count the
        // same unit; for example, 3 matching rows out of 40 grouped profiles reads "3 of 40 device
        // profiles".
        _modelCount ??= LibraryRow.Group(_catalog.Entries).Count;
        LibraryCountText = Loc.F("{0} of {1} device profiles", Library.Count, _modelCount);
        // A family is kept only if it matches every space-separated term. An empty search gives no
        // terms, and All over no terms is true, so every family shows.
        string[] terms = LibrarySearch.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Families.Clear();
        foreach (DeviceFamily f in _families.Where(f => terms.All(f.Matches)))
        {
            Families.Add(f);
        }
    }

    /// <summary>Brand-specific setup steps for the recovery guide.</summary>
    public IReadOnlyList<OemGuide> OemGuides { get; } =
        OemGuide.All;

    [ObservableProperty]
    private string _librarySearch = "";

    [ObservableProperty]
    private string _libraryCountText = "";

    /// <summary>
    /// The toolkit calls this hook after LibrarySearch changes, so each edit triggers a full
    /// rebuild of both lists.
    /// </summary>
    partial void OnLibrarySearchChanged(string value) => RefreshLibrary();

    [RelayCommand]
    private void ExportDiagnostics()
    {
        try
        {
            string bundle = DiagnosticsExporter.Export(
                Path.Combine(AppSettings.AppDataDirectory, "logs"),
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "GalteNia", "Diagnostics"),
                7);
            Shell.RevealFile(bundle);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "diagnostics export failed");
        }
    }

    /// <summary>Open-source licences acknowledged in the app (also shipped with the install as a file).</summary>
    public IReadOnlyList<Component> Components { get; } = new[]
    {
        new Component("Android platform-tools (ADB)", Loc.Label("Android device communication"), "Apache-2.0"),
        new Component("libimobiledevice", Loc.Label("iPhone / iPad communication and backups"), "LGPL-2.1"),
        new Component(".NET / WPF", Loc.Label("Application runtime and UI"), "MIT"),
        new Component("CommunityToolkit.Mvvm", Loc.Label("MVVM infrastructure"), "MIT"),
        new Component("Microsoft.Data.Sqlite", Loc.Label("Case database and SQLite access"), "MIT"),
        new Component("Dapper", Loc.Label("Case database queries"), "Apache-2.0"),
        new Component("BouncyCastle.Cryptography", Loc.Label("Offline Ed25519 license verification"), "MIT"),
        new Component("SharpZipLib", Loc.Label("Android backup (.ab) decompression"), "MIT"),
        new Component("MetadataExtractor", Loc.Label("Photo / video metadata"), "Apache-2.0"),
        new Component("Serilog", Loc.Label("Diagnostic logging"), "Apache-2.0"),
    };

    public string Version { get; } =
        Loc.Label("Version ") +
        (typeof(HelpViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    public LicenseManager License { get; }

    public UpdateService Updates { get; }

    [RelayCommand]
    private void ShowTopic(string tab) => Tab = int.Parse(tab, CultureInfo.InvariantCulture);

    [RelayCommand]
    private void Navigate(Page page) => _state.Navigate(page);

    [RelayCommand]
    private void OpenWebsite() => Shell.OpenUrl("https://www.vendor.example");

    [RelayCommand]
    private void ContactSupport() => Shell.OpenUrl("mailto:support@vendor.example");

    [RelayCommand]
    private static void OpenLegalNotices()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "Legal", "THIRD-PARTY-NOTICES.txt");
        // When the notices file cannot be opened, the containing Legal folder is opened instead.
        if (!Shell.OpenFile(file))
        {
            Shell.OpenFolder(Path.Combine(AppContext.BaseDirectory, "Legal"));
        }
    }

    [RelayCommand]
    private void OpenLogs() => Shell.OpenFolder(Path.Combine(AppSettings.AppDataDirectory, "logs"));

    public sealed record Component(string Name, string Purpose, string LicenseName);
}

/// <summary>Brand-specific steps to enable developer options and USB debugging.</summary>
public sealed record OemGuide(string Brand, string Steps)
{
    public static IReadOnlyList<OemGuide> All { get; } = Build();

    private static List<OemGuide> Build()
    {
        AndroidSetupGuides guides = AndroidSetupGuides.Load();
        // Brand entries come first, in the order of guides.Brands, followed by the two fixed
        // entries.
        List<OemGuide> list =
        [
            .. guides.Brands.Select(b =>
            {
                AndroidSetupGuide guide = guides.Resolve(b);
                // Developer-option steps come before USB-debugging steps, joined by single spaces,
                // and a missing list counts as empty. The label combines brand and skin, as in
                // "Brand (Skin)".
                string steps = string.Join(" ",
                    [.. (guide.DeveloperOptions ?? []), .. (guide.UsbDebugging ?? [])]);
                return new OemGuide($"{b.Brand} ({b.Skin})", steps);
            }),
            // iPhone is handled by the Apple stack, not OEM skins.
            new("iPhone · iPad", Loc.T("Install Apple Devices (Microsoft Store) or iTunes so Windows has Apple's USB driver. Unlock the device, tap Trust and enter the passcode. No developer mode is needed; iOS does not allow helper apps, so recovery uses direct access and backups.")),
            new("Other Android brands", Loc.T("See Setup Guide for the general Android steps.")),
        ];
        return list;
    }
}
