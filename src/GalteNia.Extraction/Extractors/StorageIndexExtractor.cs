using GalteNia.Core;
using GalteNia.Core.Abstractions;
using GalteNia.Core.Devices;
using GalteNia.Core.Recovery;
using System.Runtime.CompilerServices;

namespace GalteNia.Extraction.Extractors;

/// <summary>
/// Lists whatever the device's file service will hand out: photos, videos, audio, documents and
/// files from apps. It reads the index a filesystem keeps about itself, not the contents.
/// </summary>
public sealed class StorageIndexExtractor : IArtifactExtractor
{
	public string Name => "Storage index";

	public bool CanHandle(ExtractionContext ctx)
		=> ctx.Request.Mode == ScanMode.Quick && AndroidLiveMediaExtractor.CanReadStorage(ctx);

	public async IAsyncEnumerable<RecoveredArtifact> ExtractAsync(ExtractionContext ctx,
		[EnumeratorCancellation] CancellationToken ct = default)
	{
		// An empty file is left out of what is listed, but it is counted: "no files" and
		// "files I will not show you" are not the same result, and the person looking at it
		// needs to know which one happened.
		var empty = 0;

		// Each file is marked before it is yielded rather than after.
		await foreach (var file in StorageWalker.FilesAsync(ctx.Session, ctx.Warnings, ct).ConfigureAwait(false))
		{
			// Checked for every file, so a long walk stops between files rather than at its end.
			ct.ThrowIfCancellationRequested();

			// Size is checked before the recycle-bin and type filters, so every empty file is
			// counted, even recycle-bin bookkeeping or a type the request does not want.
			if (file.SizeBytes == 0) { empty++; continue; }
			if (RecycleBin.IsBookkeeping(file.FullPath)) { continue; }

			var type = FileTypes.Classify(file);
			if (!ctx.Request.Wants(type)) { continue; }

			var app = AndroidLiveMediaExtractor.AppOf(file.FullPath);
			var name = FileTypes.DisplayName(file);

			var found = new Dictionary<string, string>
			{
				["Listed on device"] = ctx.Request.DeviceId,
			};
			// The "App" and "Type" keys are left out when unknown, never stored as null.
			if (app is not null) { found["App"] = app; }
			if (file.ContentExtension is not null)
			{
				found["Type"] = $"Recognised from the file's content (saved as {file.ContentExtension})";
			}

			yield return RecycleBin.Mark(new RecoveredArtifact
			{
				Type = type,
				Source = ArtifactSource.LiveFilesystem,
				Method = RecoveryMethod.FileIndex,
				Title = name,
				SourceApp = app,
				OriginalPath = file.FullPath,
				SizeBytes = file.SizeBytes,
				ContentTimestampUtc = file.ModifiedUtc,
				Integrity = new IntegrityScore(IntegrityLevel.Unknown,
					0, Reason: "listed on the device; copied and verified when saved"),
				Locator = new ContentLocator
				{
					Kind = ContentLocatorKind.DeviceFile,
					Path = file.FullPath,
					DeviceId = ctx.Request.DeviceId,
					Length = file.SizeBytes,
					FileName = name,
				},
				Metadata = found,
			});
		}

		// The warning is added only once the walk has finished, so a caller that stops early or
		// cancels gets no count.
		if (empty > 0)
		{
			ctx.Warnings.Add($"{empty} empty file(s) not listed: 0 bytes on the device.");
		}
	}

	/// <summary>
	/// Every artifact type is declared because each file's type is only known after it is
	/// classified.
	/// </summary>
	public IReadOnlyCollection<ArtifactType> Produces { get; } = Enum.GetValues<ArtifactType>();
}
