using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using SytaRio.Core.Models;
using SytaRio.Core.Interfaces;
using Serilog;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Metadata;
using SytaRio.Services.Metadata.Xmp;
using SkiaSharp;

namespace SytaRio.Services
{
    public sealed partial class FileMetadataService : IFileMetadataService
    {
        /// <summary>
        /// This copies property by property, so a property added to FileMetadataField is lost in
        /// the copy unless it is listed here.
        /// </summary>
        private static FileMetadataField CloneField(FileMetadataField field) =>
            new()
            {
                Section = field.Section,
                GroupName = field.GroupName,
                TagKey = field.TagKey,
                DisplayName = field.DisplayName,
                Value = field.Value,
                PlaceholderText = field.PlaceholderText,
                ValueTypeName = field.ValueTypeName,
                IsEditable = field.IsEditable,
                HasMultipleValues = field.HasMultipleValues,
            };

        /// <summary>
        /// Reads a RAW sidecar's XMP into a document.  When <paramref name="captured"/> is given it
        /// is that document: nothing is read a second time, or read at all, between the moment a
        /// snapshot is taken and the moment it is restored.
        /// </summary>
        private static RawSidecarXmpState LoadRawSidecarXmpState(string rawFilePath, CapturedSidecar? captured = null)
        {
            if (captured is not null)
            {
                // A captured sidecar that was absent or unparsed reads as "no sidecar", the same
                // as a missing file below.
                if (!captured.Existed || !captured.Parsed)
                {
                    return new RawSidecarXmpState(
                        false,
                        new Dictionary<string, string>(StringComparer.Ordinal),
                        new Dictionary<string, string>(StringComparer.Ordinal));
                }

                // The captured document is read without strict, so this path never throws on
                // unsupported content.
                return ReadRawSidecarXmpState(captured.Document);
            }

            // The reader and the snapshot choose the sidecar by the same rule, so a write can never
            // restore one file while a restore reads another.
            var xmpPath = ResolveExistingRawSidecarXmpPath(rawFilePath);
            // No sidecar makes the first flag false, so callers use the embedded RAW metadata.
            if (xmpPath is null)
            {
                return new RawSidecarXmpState(
                    false,
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal));
            }

            try
            {
                var bytes = File.ReadAllBytes(xmpPath);
                XmpNesting.Refuse(bytes);

                using var stream = new MemoryStream(bytes, writable: false);
                var document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
                XmpPacketNormalizer.MergeDescriptions(document);
                return ReadRawSidecarXmpState(document);
            }
            catch (Exception ex)
            {
                // Any failure, including the check before parsing, falls back to the RAW file's
                // embedded metadata instead of failing the read.
                Log.Warning(ex, "Failed to read RAW sidecar XMP for {RawFilePath}. Falling back to embedded RAW metadata.", rawFilePath);
                return new RawSidecarXmpState(
                    false,
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal));
            }
        }

        private static RawSidecarXmpState ReadRawSidecarXmpState(XDocument document, bool strict = false)
        {
            try
            {
                var description = GetRawXmpDescription(document);
                if (description is null)
                {
                    // Without strict, a packet holding its Description elsewhere still counts as
                    // read, with nothing in it.
                    if (strict && HasMetadataOutsideTheSupportedShape(document))
                    {
                        throw new InvalidOperationException("This sidecar keeps its XMP where this app does not read or write it.");
                    }

                    // The sidecar was read but has no Description to offer, so it counts as read
                    // and empty.
                    return new RawSidecarXmpState(
                        true,
                        new Dictionary<string, string>(StringComparer.Ordinal),
                        new Dictionary<string, string>(StringComparer.Ordinal));
                }

                var exifFields = new Dictionary<string, string>(StringComparer.Ordinal);
                var iptcFields = new Dictionary<string, string>(StringComparer.Ordinal);
                // previousValues records only the custom IPTC records, and only under strict.
                var previousValues = strict ? new Dictionary<string, string>(StringComparer.Ordinal) : null;

                foreach (var field in DeserializeRawXmpCustomFields(description, SytaRioExifJsonName, strict))
                {
                    // A blank value never enters the result, so it cannot hide a value from
                    // another source.
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        exifFields[field.TagKey] = field.Value;
                    }
                }

                foreach (var field in DeserializeRawXmpCustomFields(description, SytaRioIptcJsonName, strict))
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        iptcFields[field.TagKey] = field.Value;
                        if (previousValues is not null) previousValues[field.TagKey] = field.Value;
                    }
                }

                if (!strict)
                {
                    ReadMappedRawXmpFields(description, exifFields, iptcFields);
                    return new RawSidecarXmpState(true, exifFields, iptcFields);
                }

                var moved = new Dictionary<string, string>(StringComparer.Ordinal);
                var movedIptc = new Dictionary<string, string>(StringComparer.Ordinal);
                var rewritten = new Dictionary<string, string>(StringComparer.Ordinal);
                var unknown = new List<string>();
                // Mapped values go into separate dictionaries so movedIptc can report them apart
                // from the custom IPTC records read above.
                ReadMappedRawXmpFields(description, moved, movedIptc, true, rewritten, unknown);
                // In the sidecar the order is the other way round: custom records were read first
                // and mapped values are copied over them, so for the same key the mapped value
                // wins.
                foreach (var pair in moved) exifFields[pair.Key] = pair.Value;
                foreach (var pair in movedIptc) iptcFields[pair.Key] = pair.Value;

                return new RawSidecarXmpState(
                    true,
                    exifFields,
                    iptcFields,
                    movedIptc,
                    previousValues,
                    rewritten,
                    CaveatFor(document, unknown));
            }
            catch (Exception ex) when (!strict)
            {
                Log.Warning(ex, "Failed to read a RAW sidecar XMP document. Falling back to embedded RAW metadata.");
                return new RawSidecarXmpState(
                    false,
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal));
            }
        }

        /// <summary>The embedded XMP as the specifications record it — and, under
        /// <paramref name="strict"/>, with the records it holds answered for off to the side.</summary>
        private static EmbeddedXmpState LoadEmbeddedXmpState(XmpProfile? xmpProfile, bool strict = false)
        {
            if (xmpProfile == null)
            {
                return new EmbeddedXmpState(
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal));
            }

            try
            {
                var document = XmpDocumentOf(xmpProfile);
                // Under strict, an unreadable packet is an error. Without strict, it ends in the
                // fallback below, holding nothing.
                if (strict && document is null)
                {
                    throw new InvalidOperationException("The file carries an XMP packet that could not be read.");
                }

                var description = GetRawXmpDescription(document);
                if (description is null)
                {
                    if (strict && HasMetadataOutsideTheSupportedShape(document))
                    {
                        throw new InvalidOperationException("This file keeps its XMP where this app does not read or write it.");
                    }

                    return new EmbeddedXmpState(
                        new Dictionary<string, string>(StringComparer.Ordinal),
                        new Dictionary<string, string>(StringComparer.Ordinal));
                }

                var exifFields = new Dictionary<string, string>(StringComparer.Ordinal);
                var iptcFields = new Dictionary<string, string>(StringComparer.Ordinal);
                var previousValues = strict ? new Dictionary<string, string>(StringComparer.Ordinal) : null;
                List<string>? unknown = strict ? new List<string>() : null;
                // Here mapped XMP is read first and the custom records after it, so for the same
                // key a non-blank custom value wins over the mapped one.
                ReadMappedRawXmpFields(description, exifFields, iptcFields, strict, previousValues, unknown);

                // What the XMP holds as IPTC records of its own, captured before the custom
                // records below answer for their keys.
                var iptcMoves = strict ? new Dictionary<string, string>(iptcFields, StringComparer.Ordinal) : null;
                var iptcRewritten = strict ? new Dictionary<string, string>(StringComparer.Ordinal) : null;

                // Custom metadata fields answer for their own squares, keeping any record the
                // exposed bag could not carry.
                foreach (var field in DeserializeRawXmpCustomFields(description, SytaRioExifJsonName, strict))
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        exifFields[field.TagKey] = field.Value;
                    }
                }

                foreach (var field in DeserializeRawXmpCustomFields(description, SytaRioIptcJsonName, strict))
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        iptcFields[field.TagKey] = field.Value;
                        // iptcRewritten holds only the IPTC keys the custom records answered for.
                        if (iptcRewritten is not null) iptcRewritten[field.TagKey] = field.Value;
                    }
                }

                return new EmbeddedXmpState(
                    exifFields,
                    iptcFields,
                    iptcMoves,
                    iptcRewritten,
                    previousValues,
                    strict ? CaveatFor(document, unknown) : null);
            }
            catch (Exception ex) when (!strict)
            {
                Log.Warning(ex, "Failed to read embedded XMP metadata. Falling back to legacy EXIF/IPTC values only.");
                return new EmbeddedXmpState(
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal));
            }
        }

        /// <summary>
        /// The sidecar the app reads for a RAW file, as <see cref="SidecarLocator.FindPrimary"/>
        /// chooses it.
        /// </summary>
        private static string? ResolveExistingRawSidecarXmpPath(string rawFilePath)
            => SidecarLocator.FindPrimary(rawFilePath)?.Path;

        /// <summary>
        /// Where <c>WriteRawMetadataAsync</c> records the metadata of a RAW file: the sidecar
        /// <see cref="SidecarLocator.ResolveWritable"/> chooses.
        /// </summary>
        private static string ResolveWritableRawSidecarXmpPath(string rawFilePath) => SidecarLocator.ResolveWritable(rawFilePath);

        /// <summary>
        /// What is on disk at <paramref name="xmpPath"/> and everything <c>WriteRawMetadataAsync</c> needs
        /// from it, read once.  An existing file that cannot be read fails the write rather than
        /// being treated as absent — guessing there was nothing there would replace it.  No file yet
        /// is the common first write, and is captured as an empty document: restoring it <i>creates</i>
        /// a file again, which is what "nothing was there" means.
        /// </summary>
        private static CapturedSidecar CaptureRawXmpSidecar(string xmpPath)
        {
            if (!File.Exists(xmpPath))
            {
                // A missing file gives no bytes, no hash and no protections. Its document is the
                // fresh packet, so restoring it writes a new file.
                return new CapturedSidecar(xmpPath, null, null, NewRawXmpDocument(), false, StandInFiles.FileProtections.None);
            }

            byte[] bytes;
            StandInFiles.FileProtections kept;
            string sha;
            using (var stream = new FileStream(xmpPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The protections are read from the same open handle the bytes come from, so both
                // describe the same file.
                kept = StandInFiles.FileProtections.Of(stream.SafeFileHandle, xmpPath);
                bytes = new byte[stream.Length];
                // ReadExactly fills the whole buffer or throws, so a file that shrank after Length
                // was read is never captured short.
                stream.ReadExactly(bytes);
            }

            // The hash covers the bytes exactly as read from disk, not the normalized document
            // kept alongside them.
            sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

            // This runs outside the try, so what it throws reaches the caller as it is, not
            // wrapped in the InvalidDataException below.
            XmpNesting.Refuse(bytes);
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                var document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
                // The document is normalized but the bytes are not, so the capture holds both the
                // original file and the merged view.
                XmpPacketNormalizer.MergeDescriptions(document);
                return new CapturedSidecar(xmpPath, bytes, sha, document, true, kept);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(
                    "The sidecar '" + Path.GetFileName(xmpPath)
                    + "' cannot be read, so its metadata was not changed rather than replaced.", ex);
            }
        }

        private static XDocument LoadOrCreateRawXmpDocument(string xmpPath)
        {
            if (File.Exists(xmpPath))
            {
                try
                {
                    // Unlike the capture path, this neither checks nesting nor merges
                    // descriptions. A parse failure yields a fresh packet, so the result no longer
                    // holds what the file contained.
                    return XDocument.Load(xmpPath, LoadOptions.PreserveWhitespace);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to load RAW sidecar XMP '{XmpPath}'. A new XMP document will be created.", xmpPath);
                }
            }

            return NewRawXmpDocument();
        }

        /// <summary>
        /// The packet a sidecar is created with when none exists.
        /// </summary>
        private static XDocument NewRawXmpDocument()
        {
            // rdf:about is empty and the app's own ic prefix is declared up front. Iptc4xmpCore is
            // declared later by GetOrCreateRawXmpDescription.
            return new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(
                    XmpMetaNamespace + "xmpmeta",
                    new XAttribute(XNamespace.Xmlns + "x", XmpMetaNamespace),
                    new XElement(
                        RdfNamespace + "RDF",
                        new XAttribute(XNamespace.Xmlns + "rdf", RdfNamespace),
                        new XElement(
                            RdfNamespace + "Description",
                            new XAttribute(RdfNamespace + "about", string.Empty),
                            new XAttribute(XNamespace.Xmlns + "dc", DcNamespace),
                            new XAttribute(XNamespace.Xmlns + "photoshop", PhotoshopNamespace),
                            new XAttribute(XNamespace.Xmlns + "xmp", XmpNamespace),
                            new XAttribute(XNamespace.Xmlns + "tiff", TiffNamespace),
                            new XAttribute(XNamespace.Xmlns + "exif", ExifNamespace),
                            new XAttribute(XNamespace.Xmlns + "ic", SytaRioXmpNamespace)))));
        }

        /// <summary>
        /// The one element the writers read a square from and write one into.  A document whose
        /// root is the RDF element itself is wrapped into <c>xmpmeta</c> in place.  A packet in a
        /// shape this app does not understand is refused, and the namespaces the writers emit are
        /// declared where they are missing.
        /// </summary>
        private static XElement GetOrCreateRawXmpDescription(XDocument document)
        {
            var root = document.Root;
            // This wrap must come before the check below, and before the rebuild at 364. Otherwise
            // a document whose root is rdf:RDF would fail the xmpmeta test and be cleared by
            // RemoveNodes.
            if (root != null && root.Name == RdfNamespace + "RDF")
            {
                var rdf = root;
                var wrapped = new XElement(XmpMetaNamespace + "xmpmeta",
                    new XAttribute(XNamespace.Xmlns + "x", XmpMetaNamespace));
                // ReplaceWith detaches rdf from the document, and Add then puts the same element
                // back under the new xmpmeta root, so its children and attributes move across
                // unchanged.
                rdf.ReplaceWith(wrapped);
                wrapped.Add(rdf);
                root = document.Root;
            }

            // Because of this check, the rebuild below runs only when the document holds no
            // rdf:Description anywhere, so it never discards a Description.
            if (HasMetadataOutsideTheSupportedShape(document))
            {
                throw new InvalidOperationException(
                    "This file's XMP is in a shape this app does not understand, and editing it would discard what it holds.");
            }

            if (root == null || root.Name != XmpMetaNamespace + "xmpmeta")
            {
                document.RemoveNodes();
                document.Add(
                    new XElement(XmpMetaNamespace + "xmpmeta",
                        new XAttribute(XNamespace.Xmlns + "x", XmpMetaNamespace),
                        new XElement(RdfNamespace + "RDF",
                            new XAttribute(XNamespace.Xmlns + "rdf", RdfNamespace),
                            new XElement(RdfNamespace + "Description", new XAttribute(RdfNamespace + "about", string.Empty)))));
                root = document.Root;
            }

            // root is non-null here, because a null root was replaced by the rebuild above.
            var rdfElement = root!.Element(RdfNamespace + "RDF");
            if (rdfElement is null)
            {
                rdfElement = new XElement(RdfNamespace + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", RdfNamespace));
                root.Add(rdfElement);
            }

            var description = rdfElement.Element(RdfNamespace + "Description");
            if (description is null)
            {
                description = new XElement(RdfNamespace + "Description", new XAttribute(RdfNamespace + "about", string.Empty));
                rdfElement.Add(description);
            }

            // A reader that looks a tag up by its prefix and its name finds it here only if this
            // packet carries the declaration for that prefix.
            EnsureNamespaceDeclaration(description, "dc", DcNamespace);
            EnsureNamespaceDeclaration(description, "photoshop", PhotoshopNamespace);
            EnsureNamespaceDeclaration(description, "xmp", XmpNamespace);
            EnsureNamespaceDeclaration(description, "tiff", TiffNamespace);
            EnsureNamespaceDeclaration(description, "exif", ExifNamespace);
            EnsureNamespaceDeclaration(description, "ic", SytaRioXmpNamespace);
            EnsureNamespaceDeclaration(description, "Iptc4xmpCore", IptcCoreNamespace);

            return description;
        }

        private static XElement? GetRawXmpRdf(XDocument document)
        {
            var root = document.Root;
            if (root is null) return null;
            // A bare rdf:RDF root is read as it stands, and any other root apart from xmpmeta
            // yields nothing.
            if (root.Name == RdfNamespace + "RDF") return root;
            if (root.Name != XmpMetaNamespace + "xmpmeta") return null;
            return root.Element(RdfNamespace + "RDF");
        }

        /// <summary>
        /// True when the packet holds an <c>rdf:Description</c> outside the shape this app can read
        /// and write.  A write refuses such a packet, because what it would discard is not this
        /// app's to remove.
        /// </summary>
        private static bool HasMetadataOutsideTheSupportedShape(XDocument document)
        {
            // This is false for a document with no Description at all, so an empty or fresh
            // document is never refused.
            return GetRawXmpDescription(document) == null
                && document.Descendants(RdfNamespace + "Description").Any();
        }

        /// <summary>
        /// The first <c>rdf:Description</c> under the packet's <c>rdf:RDF</c>, or null.
        /// </summary>
        private static XElement? GetRawXmpDescription(XDocument document)
            => GetRawXmpRdf(document)
                ?.Element(RdfNamespace + "Description");

        /// <summary>
        /// The properties a packet writes both as an attribute and as an element, with
        /// different values.
        /// </summary>
        private static IReadOnlyList<string> PropertiesWrittenBothWays(XDocument document)
        {
            var description = GetRawXmpDescription(document);
            if (description is null)
            {
                return Array.Empty<string>();
            }

            return description.Elements()
                .Where(element =>
                {
                    // Values are compared after trimming, so whitespace differences alone never
                    // report a property. Distinct collapses repeated elements of the same name.
                    var attribute = description.Attribute(element.Name);
                    return attribute is not null
                        && !string.Equals(attribute.Value.Trim(), element.Value.Trim(), StringComparison.Ordinal);
                })
                .Select(element => element.Name.LocalName)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        private static bool HasMetadataBeyondTheFirstDescription(XDocument document)
        {
            var descriptions = document.Descendants(RdfNamespace + "Description").ToList();
            if (descriptions.Count < 2)
            {
                return false;
            }

            var selected = GetRawXmpDescription(document);
            var knownNamespaces = new[]
            {
                DcNamespace.NamespaceName,
                PhotoshopNamespace.NamespaceName,
                XmpNamespace.NamespaceName,
                ExifNamespace.NamespaceName,
                TiffNamespace.NamespaceName,
                IptcCoreNamespace.NamespaceName,
                SytaRioXmpNamespace.NamespaceName
            };

            // Declarations such as xmlns:dc sit in the xmlns namespace and rdf:about in the rdf
            // namespace, so neither makes another Description count. Only properties in the listed
            // namespaces do.
            return descriptions
                .Where(description => !ReferenceEquals(description, selected))
                .Any(description => description.Elements().Any(child => knownNamespaces.Contains(child.Name.NamespaceName))
                    || description.Attributes().Any(attribute => knownNamespaces.Contains(attribute.Name.NamespaceName)));
        }

        private static void EnsureNamespaceDeclaration(XElement element, string prefix, XNamespace ns)
        {
            // GetNamespaceOfPrefix also looks at ancestors, so a declaration on xmpmeta or rdf:RDF
            // is enough. A prefix already bound to another namespace is left as it is.
            if (element.GetNamespaceOfPrefix(prefix) is null)
            {
                element.SetAttributeValue(XNamespace.Xmlns + prefix, ns.NamespaceName);
            }
        }

        /// <summary>
        /// The custom fields recorded under <paramref name="elementName"/>, both as a child element
        /// and as an attribute; where both answer for a key, the child element's value is kept.
        /// </summary>
        private static IReadOnlyList<FileMetadataField> DeserializeRawXmpCustomFields(XElement description, XName elementName, bool strict = false)
        {
            var child = DeserializeFields(StrictElementValue(description.Element(elementName)), strict);
            var attribute = DeserializeFields(description.Attribute(elementName)?.Value, strict);
            // With no attribute records, the child list is returned as it is, blank values
            // included.
            if (attribute.Count == 0) return child;

            var answered = child.Where(field => !string.IsNullOrWhiteSpace(field.Value)).Select(field => field.TagKey).ToHashSet(StringComparer.Ordinal);
            // Example: child {A:1} and attribute {A:2, B:3, C:""} give A:1 and B:3. The attribute
            // fills only keys the child left unanswered, and only with non-blank values.
            return child.Concat(attribute.Where(field => !string.IsNullOrWhiteSpace(field.Value) && !answered.Contains(field.TagKey))).ToList();
        }

        private static string? CustomExifJsonKeeping(XElement description, IReadOnlySet<string> moved)
        {
            var replaced = WithAliasTwins(moved);
            // A record is dropped when its key is in the set WithAliasTwins builds from moved.
            var kept = DeserializeRawXmpCustomFields(description, SytaRioExifJsonName, strict: true)
                .Where(field => !string.IsNullOrWhiteSpace(field.Value) && !replaced.Contains(field.TagKey)).ToList();
            // This returns null when nothing is kept, while the IPTC version always returns a
            // serialized list, even an empty one.
            return kept.Count == 0 ? null : SerializeFields(kept);
        }

        /// <summary>
        /// Keeps every custom IPTC record that was not edited, and carries the grid's own legacy
        /// IPTC fields and the edited fields that XMP does not map.
        /// </summary>
        private static string CustomIptcJsonKeeping(
            XElement description,
            IReadOnlyDictionary<string, FileMetadataField> fields,
            IReadOnlySet<string> edited)
        {
            var replaced = WithAliasTwins(edited);
            var byKey = new Dictionary<string, FileMetadataField>(StringComparer.Ordinal);
            foreach (var field in DeserializeRawXmpCustomFields(description, SytaRioIptcJsonName, strict: true))
            {
                if (!string.IsNullOrWhiteSpace(field.Value) && !replaced.Contains(field.TagKey)) byKey[field.TagKey] = field;
            }

            // These steps run in order and later ones overwrite earlier ones. The grid's fields
            // with legacy byte limits replace any kept custom record of the same key.
            foreach (var field in fields.Values.Where(field => IptcLegacyByteLimits.ContainsKey(field.TagKey)))
            {
                byKey[field.TagKey] = field;
            }

            foreach (var key in replaced)
            {
                // An edited key that XMP maps is left out here, since its value lives in the
                // mapped property. An edited key missing from fields is dropped entirely.
                if (fields.TryGetValue(key, out var field) && !XmpMappedIptcKeys.Contains(key)) byKey[key] = field;
            }

            return SerializeFields(byKey.Values.ToList());
        }
    }
}
