/*
 * Extracts a bundled eSpeak data zip into a cache folder named by the lowercase hex SHA-256 of the
 * archive, and returns that folder's espeak-ng-data subfolder. Every required entry must be in the
 * archive, or it throws. When a .ready marker exists, each extracted data file is compared with
 * its archive entry by length and hash. A mismatch is reported and the archive is extracted again.
 * The stream must be seekable, because it is hashed and then rewound, and it is left open for the
 * caller.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Espeak.PocketTts;

internal static class EspeakPocketData {
	static readonly string[] RequiredFiles =
		[
			"pocket-text-manifest.json",
			"it_dict", "en_dict", "fr_dict", "de_dict", "es_dict", "pt_dict", "nl_dict",
			"it_dict_pocket_text", "en_dict_pocket_text", "fr_dict_pocket_text", "de_dict_pocket_text",
			"es_dict_pocket_text", "pt_dict_pocket_text", "nl_dict_pocket_text",
			"phondata", "phontab", "phonindex", "intonations"
		];

	internal static string EnsureAvailable(Stream stream, string cacheRoot) {
		string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
		// Rewinds the stream after hashing so that ZipArchive reads the archive from its start.
		stream.Position = 0;
		var target = Path.Combine(cacheRoot, "espeak-pocket", hash);
		var marker = Path.Combine(target, ".ready");
		var data = Path.Combine(target, "espeak-ng-data");
		using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
		foreach (var required in RequiredFiles)
			if (archive.GetEntry("espeak-ng-data/" + required) is null)
				throw new InvalidDataException("Bundled eSpeak Pocket data is incomplete: " + required);
		// The marker only records a finished extraction, so the files are still checked before the
		// folder is reused.
		if (File.Exists(marker)) {
			var invalid = FindInvalidFile(archive, target, "espeak-ng-data/");
			if (invalid is null) {
				return data;
			}
			PocketFrontend.Report("EspeakPocketData.repair", new InvalidDataException("Missing or changed bundled eSpeak data file: " + invalid));
		}

		Directory.CreateDirectory(Path.GetDirectoryName(target)!);
		// Extraction goes into a uniquely named sibling folder and the marker is written there
		// last, so the target path only ever receives a complete copy by move.
		var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			Directory.CreateDirectory(temp);
			archive.ExtractToDirectory(temp);
			File.WriteAllText(Path.Combine(temp, ".ready"), hash);
			if (Directory.Exists(target))
				Directory.Delete(target, true);
			Directory.Move(temp, target);
		} finally {
			// After a successful move the temp folder no longer exists, so this removes only
			// leftovers from a failed extraction. Cleanup errors are reported rather than thrown.
			try {
				if (Directory.Exists(temp))
					Directory.Delete(temp, true);
			} catch (Exception ex) {
				PocketFrontend.Report("EspeakPocketData.cleanup", ex);
			}
		}
		return data;
	}

	static string? FindInvalidFile(ZipArchive archive, string root, string dataPrefix) {
		foreach (var entry in archive.Entries) {
			// Skips entries outside the data prefix, and directory entries, whose Name is empty.
			if (!entry.FullName.StartsWith(dataPrefix, StringComparison.Ordinal) || entry.Name.Length == 0)
				continue;
			var file = new FileInfo(Path.Combine(root, entry.FullName));
			// Comparing lengths first avoids hashing a file whose size already differs.
			if (!file.Exists || file.Length != entry.Length)
				return entry.FullName;
			using var existing = file.OpenRead();
			using var expected = entry.Open();
			if (!SHA256.HashData(existing).SequenceEqual(SHA256.HashData(expected)))
				return entry.FullName;
		}
		return null;
	}
}
