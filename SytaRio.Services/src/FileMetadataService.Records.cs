/*
 * Provides an MD5-based cache key helper, a serializer that flattens IPTC values into one string,
 * and a scan that collects repeated TIFF tags into a merge summary. It also declares the private
 * record types used for EXIF and IPTC field definitions, JPEG segments, captured sidecar files and
 * sidecar or embedded XMP state.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Metadata.Tiff;
using static SytaRio.Services.StandInFiles;
using System.Xml.Linq;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
	/// <summary>
	/// Null input hashes the same as an empty string, so both give the same key; the result is
	/// always 32 uppercase hex characters.
	/// </summary>
	internal static string ComputeForcedCacheKey(string value) =>
		Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty)));

	// Repeated values are length-prefixed so the joined form stays unambiguous.
	private static string SerializeIptcValues(IptcFieldDefinition definition, SytaRio.Services.Imaging.Metadata.Profiles.Iptc.IptcProfile profile) =>
		string.Join("|", definition.Tags.SelectMany(profile.GetValues).Select(entry => (entry.Value ?? string.Empty).Length + ":" + entry.Value));

	// Records tags seen more than once, ignoring the Exif and GPS IFD pointers.
	private static void AddDiagnosticTag(TiffDirectory directory, ref EmbeddedMetadataMergeSummary summary)
	{
		// summary.tags keeps first sightings, so a tag seen three times is passed to
		// summary.repeated on its second and third sighting.
		foreach (var entry in directory.Entries)
		{
			var tag = entry.Tag;
			var nestedProfileDirectory = tag is TiffTag.ExifIfd or TiffTag.GpsIfd;
			// Short-circuiting keeps the Exif and GPS pointer tags out of summary.tags as well as
			// out of summary.repeated.
			if (!nestedProfileDirectory && !summary.tags.Add(entry.Tag))
			{
				summary.repeated.Add(entry.Tag);
			}
		}
	}

	private sealed record ExifFieldDefinition(string Name, object Tag, Type ValueType);
	/// <summary>
	/// Tags may hold several IPTC tags; SerializeIptcValues joins the values of all of them in the
	/// order listed.
	/// </summary>
	private sealed record IptcFieldDefinition(
		string Key,
		string DisplayName,
		string GroupName,
		bool IsEditable,
		params IptcTag[] Tags);

	private sealed record JpegSegment(byte Marker, byte[] Payload);
	private sealed record RawSidecarXmpState(
		bool SidecarExists,
		IReadOnlyDictionary<string, string> ExifValues,
		IReadOnlyDictionary<string, string> IptcValues,
		IReadOnlyDictionary<string, string>? MappedIptcValues = null,
		IReadOnlyDictionary<string, string>? CustomIptcValues = null,
		IReadOnlyDictionary<string, string>? XmpConflicts = null,
		string? Caveat = null);

	private sealed record CapturedSidecar(
		string Path,
		byte[]? Bytes,
		string? Sha256,
		XDocument? Document,
		bool Parsed,
		FileProtections Protections)
	{
		/// <summary>
		/// An empty but present byte array still counts as existing; only a null Bytes means the
		/// sidecar was absent.
		/// </summary>
		public bool Existed => Bytes != null;
	}

	private sealed partial record EmbeddedXmpState(
		IReadOnlyDictionary<string, string> ExifValues,
		IReadOnlyDictionary<string, string> IptcValues,
		IReadOnlyDictionary<string, string>? MappedIptcValues = null,
		IReadOnlyDictionary<string, string>? CustomIptcValues = null,
		IReadOnlyDictionary<string, string>? XmpConflicts = null,
		string? Caveat = null);
}
