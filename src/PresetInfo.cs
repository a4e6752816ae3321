/*
 * Builds a copy of a preset carrying a title taken from the file name, an author and a one-line
 * description.
 */
using System.IO;

namespace UniversalIVAEditor;

/// <summary>Converts LF into the preset's serialization-safe marker.</summary>
public static class PresetInfo {
	public static string EncodeDescription(string value) {
		// CRLF and lone CR become LF before LF becomes <br>, so a\r\nb encodes as a<br>b.
		return value
			.Replace("\r\n", "\n")
			.Replace("\r", "\n")
			.Replace("\n", "<br>");
	}

	public static string DecodeDescription(string value) {
		return value.Replace("<br>", "\n");
	}

	public static ConfigNode WithMetadata(
		ConfigNode data,
		string filename,
		string author,
		string description) {
		var copy = Configuration.Copy(data);
		copy.SetValue(
			"title",
			Path.GetFileNameWithoutExtension(Catalog.NormalizeFilename(filename)),
			true);
		copy.SetValue("author", author ?? "", true);
		copy.SetValue("description", EncodeDescription(description ?? ""), true);
		return copy;
	}
}
