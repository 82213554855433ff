/*
 * Registers the recovery pipeline's services as singletons: the SQLite, carving, volume and
 * encryption analyzers, four backup parsers, three report exporters, artifact export, scan
 * management and a checkpoint store at its default app-local directory.
 */
using Microsoft.Extensions.DependencyInjection;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Forensic;
using GalteNia.Engine.Backups;
using GalteNia.Engine.Carving;
using GalteNia.Engine.Dumps;
using GalteNia.Engine.FileSystems;
using GalteNia.Engine.Forensic;
using GalteNia.Engine.Reporting;
using GalteNia.Engine.Sqlite;

namespace GalteNia.Engine;

/// <summary>Composes the application's recovery pipeline for dependency injection.</summary>
public static class DependencyInjection
{
    public static IServiceCollection AddGalteNiaEngine(this IServiceCollection services)
    {
        services.AddSingleton<ISqliteRecovery, SqliteForensicRecovery>();
        services.AddSingleton<IFileCarver, FileCarver>();
        services.AddSingleton<IVolumeFileSystemReader, VolumeFileSystemReader>();
        services.AddSingleton<IEncryptionAnalyzer, AndroidEncryptionAnalyzer>();

        // All four parsers share IBackupParser, so resolving IEnumerable<IBackupParser> yields
        // every one of them in this registration order.
        services.AddSingleton<IBackupParser, IosBackupParser>();
        services.AddSingleton<IBackupParser, AndroidAbParser>();
        services.AddSingleton<IBackupParser, BlackBerry10BackupParser>();
        services.AddSingleton<IBackupParser, FileSystemDumpParser>();
        services.AddSingleton<IRecoveryEngine, RecoveryEngine>();

        services.AddSingleton<IReportExporter, JsonReportExporter>();
        services.AddSingleton<HtmlReportExporter>();
        // The PDF exporter is built around the single HtmlReportExporter instance, and the next
        // registration exposes that same instance as an IReportExporter, so HTML and PDF output
        // share one object.
        services.AddSingleton<IReportExporter>(sp => new PdfReportExporter(sp.GetRequiredService<HtmlReportExporter>()));
        services.AddSingleton<IReportExporter>(sp => sp.GetRequiredService<HtmlReportExporter>());
        services.AddSingleton<IArtifactExportService, ArtifactExportService>();

        services.AddSingleton<IScanManager, ScanManager>();
        // One app-local index owns every checkpoint; resume finds moved cases by id and
        // still verifies the immutable output pointer.
        services.AddSingleton<ICheckpointStore>(_ => new CheckpointStore());

        return services;
    }
}
