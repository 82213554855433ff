using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalteNia.App.Localization;

namespace GalteNia.App.Services;

/// <summary>Brand assets shipped beside the executable in <c>Branding/</c> — entirely optional. A missing or
/// unreadable file leaves the matching banner element empty rather than failing (the About dialog and the
/// banner each render with whatever is present, in any combination).</summary>
public sealed class BrandAssets
{
    public ImageSource? MakeInIndiaLogo { get; }
    public ImageSource? IsoMark { get; }
    public string? IsoCaption { get; }
    public bool HasIsoMark => IsoMark is not null;
    public string CopyrightText { get; }

    /// <summary>
    /// The parameterless form uses the Branding folder under the application's base directory.
    /// </summary>
    public BrandAssets() : this(Path.Combine(AppContext.BaseDirectory, "Branding")) { }

    public BrandAssets(string folder)
    {
        MakeInIndiaLogo = TryLoad(Path.Combine(folder, "make-in-india.png"));
        IsoMark = TryLoad(Path.Combine(folder, "iso-certification.png"));
        IsoCaption = TryReadFirstLine(Path.Combine(folder, "iso-certification.txt"));
        var copyright = typeof(BrandAssets).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        // Takes the first standalone four-digit year beginning with 19 or 20; when there is no
        // match, Value is empty, which the next line treats like a missing attribute.
        var year = copyright is null ? null : Regex.Match(copyright, @"\b(19|20)\d{2}\b").Value;
        CopyrightText = Loc.F("© {0} DravoVia. All rights reserved.",
            string.IsNullOrEmpty(year) ? DateTime.Now.Year.ToString(CultureInfo.InvariantCulture) : year);
    }

    static BitmapImage? TryLoad(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // don't hold the file open after decode
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            // Freezing makes the image read-only so it can be used from threads other than the one
            // that loaded it.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException
            or FileFormatException)
        {
            return null;
        }
    }

    static string? TryReadFirstLine(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Only the first line is read and trimmed; a blank first line yields null, so the
            // caption counts as absent.
            var line = File.ReadLines(path).FirstOrDefault()?.Trim();
            return string.IsNullOrEmpty(line) ? null : line;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
