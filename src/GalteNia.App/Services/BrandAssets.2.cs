using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalteNia.App.Services;

/// <summary>
/// Compliance marks shown in the window chrome. <c>Branding\make-in-india.png</c> is the company
/// logo (a PNG with transparency). Optional files:
/// <list type="bullet">
/// <item><c>iso-certification.png</c> — shown beside the logo when present.</item>
/// <item><c>iso-certification.txt</c> — identifies the ISO logo and is shown as its caption.</item>
/// </list>
/// </summary>
public sealed class BrandAssets
{
    /// <summary>The company logo (transparent PNG) shown in the window strip.</summary>
    public ImageSource? MakeInIndiaLogo { get; }

    /// <summary>The ISO logo, shown next to the company logo when <see cref="HasIsoMark"/>.</summary>
    public ImageSource? IsoMark { get; }

    /// <summary>Identifies the ISO logo shown beside the company logo (loaded from <c>iso-certification.txt</c>).</summary>
    public string? IsoCaption { get; }

    /// <summary>True when the ISO logo is present.</summary>
    public bool HasIsoMark => IsoMark is not null;

    /// <summary>
    /// © line for the window chrome, using the year from the assembly copyright, or the current year
    /// when none is found.
    /// </summary>
    public string CopyrightText { get; }

    /// <summary>
    /// Looks in the Branding folder beside the executable; the other constructor takes any folder.
    /// </summary>
    public BrandAssets() : this(Path.Combine(AppContext.BaseDirectory, "Branding")) { }

    public BrandAssets(string folder)
    {
        // Every file is optional; a missing or unreadable one leaves its property null and the
        // window omits it.
        MakeInIndiaLogo = TryLoad(Path.Combine(folder, "make-in-india.png"));
        IsoMark = TryLoad(Path.Combine(folder, "iso-certification.png"));
        IsoCaption = TryReadFirstLine(Path.Combine(folder, "iso-certification.txt"));
        string? copyright = typeof(BrandAssets).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        string? year = copyright is null ? null : Regex.Match(copyright, @"\b(19|20)\d{2}\b").Value;
        // Falls back to the current year on the local clock, written with invariant digits.
        CopyrightText = Localization.Loc.F("© {0} DravoVia. All rights reserved.",
            string.IsNullOrEmpty(year) ? DateTime.Now.Year.ToString(CultureInfo.InvariantCulture) : year);
    }

    private static BitmapImage? TryLoad(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // release the file handle immediately
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            // Freezing makes the image usable from any thread; OnLoad has already read it, so no
            // file access remains.
            image.Freeze();
            return image;
        }
        // A bad certification file must never stop the app from starting — chrome simply omits it.
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException or FileFormatException) { return null; }
    }

    private static string? TryReadFirstLine(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Only the first line is used; a blank or whitespace-only first line means no caption.
            string? line = File.ReadLines(path).FirstOrDefault()?.Trim();
            return line is { Length: > 0 } ? line : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
