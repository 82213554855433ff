using System.Runtime.CompilerServices;
using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Reads a WhatsApp chat-backup set: the msgstore crypt files at an imported path, plus any
/// wa.db crypt files beside them or under a sibling <c>Backups</c> folder.
/// With no key but chat backups present this warns with the manual-key instruction and returns nothing.
/// Available on a device imported as a WhatsApp source, and on a copied WhatsApp folder whose
/// <c>Databases</c> subfolder holds the chat backups.
/// </summary>
public sealed class WhatsAppBackupExtractor : IArtifactExtractor
{
	private readonly ISqliteRecovery? _sqlite;

	public WhatsAppBackupExtractor(ISqliteRecovery? sqlite = null) => _sqlite = sqlite;

	public string Name => "WhatsApp chat backup";
	public IReadOnlyCollection<ArtifactType> Produces { get; } = new[] { ArtifactType.MessengerChat, ArtifactType.Message };

	public bool CanHandle(ExtractionContext ctx) =>
		ctx.Session.Device.ImportedKind == ImportedSourceKind.WhatsAppBackup || CopiedFolderBackups(ctx) is not null;

	/// <summary>A copied WhatsApp folder's <c>Databases</c> subfolder when it holds chat backups; null otherwise.</summary>
	private static string? CopiedFolderBackups(ExtractionContext ctx)
	{
		var device = ctx.Session.Device;
		if (device.ImportedKind != ImportedSourceKind.Folder || device.ImportedPath is null) return null;
		var databases = Path.Combine(device.ImportedPath, "Databases");
		return Directory.Exists(databases) && Directory.EnumerateFiles(databases, "msgstore*.db.crypt*").Any() ? databases : null;
	}

	public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx, [EnumeratorCancellation] CancellationToken ct = default)
	{
		var root = ctx.Session.Device.ImportedPath;
		// The imported path may be a folder or a single backup file; for a file, its folder is
		// searched, and for a copied WhatsApp folder its Databases subfolder.
		var dir = CopiedFolderBackups(ctx) ?? (Directory.Exists(root) ? root : Path.GetDirectoryName(root)!);
		var files = Directory.EnumerateFiles(dir, "msgstore*.db.crypt*").ToList();
		// The imported path may name a single backup file whose name misses the msgstore pattern;
		// it is added once, compared case-insensitively so it is not read twice.
		if (File.Exists(root) && !files.Contains(root, StringComparer.OrdinalIgnoreCase)) files.Add(root);

		// Files are listed before this check, but nothing is read unless conversations or messages
		// are requested.
		if (!ctx.Request.Wants(ArtifactType.MessengerChat) && !ctx.Request.Wants(ArtifactType.Message)) yield break;

		var keys = WhatsAppBackups.Keys(ctx, null);
		if (keys.Count == 0)
		{
			ctx.Warnings.Add($"WhatsApp: {files.Count} chat backup(s) found, but no key was given. Enter the owner's 64-digit WhatsApp backup key " +
				"(or choose the key file of an owner-rooted phone) in the scan options, then scan again.");
			yield break;
		}

		// The rootfs's Media tree sits one level above the backup folder.
		var media = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
		// TrimEndingDirectorySeparator matters: with a trailing slash GetDirectoryName would
		// return the folder itself, not its parent, and Media would be sought inside the backup
		// folder.
		var mediaRoot = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir)) ?? dir, "Media");
		if (Directory.Exists(mediaRoot))
		{
			foreach (var file in new DirectoryInfo(mediaRoot).EnumerateFiles("*", SearchOption.AllDirectories))
				media.TryAdd("media/" + Path.GetRelativePath(mediaRoot, file.FullName).Replace('\\', '/').ToLowerInvariant(), file);
		}

		// Returns null when the path yields no key or no file on the phone matches, leaving the
		// message without linked content.
		ContentLocator? ResolveMedia(string waPath)
		{
			var key = AndroidLiveMediaExtractor.WhatsAppMediaKey(waPath);
			return key != null && media.TryGetValue(key, out var f)
				? new ContentLocator { Kind = ContentLocatorKind.HostFileRange, Path = f.FullName, Offset = 0, Length = f.Length, FileName = f.Name }
				: null;
		}

		var sources = files.Select(f => new WhatsAppBackups.Source(f, f, File.GetLastWriteTimeUtc(f))).ToList();
		var parentDir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir)) ?? dir;
		var siblings = new[] { dir, Path.Combine(parentDir, "Backups") }
			.Where(Directory.Exists)
			.SelectMany(d => Directory.EnumerateFiles(d, "wa.db.crypt*"))
			.Select(f => new WhatsAppBackups.Source(f, f, File.GetLastWriteTimeUtc(f))).ToList();
		await foreach (var artifact in WhatsAppBackups.ReadAsync(ctx, sources, keys, _sqlite, ResolveMedia, ct, siblings).ConfigureAwait(false))
			yield return artifact;
	}
}
