/*
 * Builds one recovery result with two artifacts and runs it through the JSON and HTML report
 * exporters that the engine's services provide, then reads each written file back. The HTML part
 * sets the static IsTrial hook before each export to turn the trial mark off and then on. It puts
 * the hook back to null afterwards, because the hook is static and so shared across tests.
 */
using System.Text.Json;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Recovery;
using GalteNia.Engine.Reporting;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNia.Tests.Engine;

public class ReportTests
{
    /// <summary>
    /// Built anew for each export. It holds one device fact and two artifacts, which is why the
    /// JSON summary total asserted below is 2.
    /// </summary>
    private static RecoveryResult Result()
    {
        var r = new RecoveryResult { DeviceId = "R58M", DeviceName = "Galaxy S9", StartedUtc = DateTimeOffset.UtcNow, Completed = true };
        r.DeviceFacts.Add(("Device Model", "SM-G960F"));
        r.Artifacts.Add(new RecoveredArtifact { Title = "Deleted note", Type = ArtifactType.Note, TextContent = "meet at the bridge", Source = ArtifactSource.SqliteDeletedRow });
        r.Artifacts.Add(new RecoveredArtifact { Title = "IMG_0001.jpg", Type = ArtifactType.Photo, SizeBytes = 2048, Source = ArtifactSource.CarvedFile, Integrity = IntegrityScore.Verified() });
        return r;
    }

    [Fact]
    public async Task HtmlAndJsonReportsAreWrittenAndTheTrialMarkFollowsIsTrial()
    {
        var exporters = EngineServices.Build().GetServices<IReportExporter>().ToList();
        var dir = EngineServices.TempDir();

        // Single fails the test if no exporter, or more than one, reports this format.
        var json = exporters.Single(e => e.Format == "JSON");
        var written = await json.ExportAsync(Result(), Path.Combine(dir, "report.json"));
        Assert.True(written.IsSuccess, written.Error);
        using (var doc = JsonDocument.Parse(File.ReadAllText(written.Value)))
        {
            var root = doc.RootElement;
            Assert.Equal(2, root.GetProperty("summary").GetProperty("total").GetInt32());
            // The JSON property names come out in camel case, so the artifact's TextContent is
            // read as textContent.
            Assert.Contains(root.GetProperty("artifacts").EnumerateArray(), a => a.GetProperty("textContent").GetString() == "meet at the bridge");
        }

        var html = exporters.Single(e => e.Format == "HTML");
        try
        {
            // IsTrial is a static hook read at export time, so it must be set before each
            // ExportAsync call whose output it should decide.
            HtmlReportExporter.IsTrial = () => false;
            var full = await html.ExportAsync(Result(), Path.Combine(dir, "full.html"));
            Assert.True(full.IsSuccess, full.Error);
            var page = File.ReadAllText(full.Value);
            Assert.Contains("SM-G960F", page);
            // An artifact whose source is a deleted SQLite row gets the Deleted badge next to its
            // bold title.
            Assert.Contains("<b>Deleted note</b> <span class=\"del\">Deleted</span>", page);
            // A verified carved file is labelled Recovered.
            Assert.Contains("<span class=\"pill warn\">RECOVERED</span>", page);
            Assert.DoesNotContain("FREE TRIAL", page);

            HtmlReportExporter.IsTrial = () => true;
            var trial = await html.ExportAsync(Result(), Path.Combine(dir, "trial.html"));
            Assert.Contains("FREE TRIAL", File.ReadAllText(trial.Value));
        }
        finally
        {
            // Reset even when an assertion throws, so later tests start with the hook unset.
            HtmlReportExporter.IsTrial = null;
        }
    }
}
