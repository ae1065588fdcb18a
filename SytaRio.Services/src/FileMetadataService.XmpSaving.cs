/*
 * Saves an XMP sidecar by writing it to a temporary file next to the target, reading that file
 * back, and publishing it through a guarded move, while keeping a backup of the revision the edit
 * was based on. Custody, when present, can refuse the write, supply the backup location and record
 * the outcome. If publication fails, the backup is restored or kept depending on whether the
 * destination can be shown to be unchanged. The other methods edit embedded XMP documents in
 * place, refusing qualified forms they cannot rewrite losslessly. They also copy edited values
 * into legacy IPTC-IIM tags within byte limits and build the EXIF and IPTC field models, in which
 * a value found in XMP takes precedence over the binary profile value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Reflection;
using SytaRio.Core.Exceptions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Metadata.Xmp;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    private static async Task SaveRawXmpDocumentAsync(
        XDocument document,
        string xmpPath,
        CapturedSidecar composedAgainst,
        IFileWriteCustody? custody,
        CancellationToken ct)
    {
        // The hash of the sidecar as it was captured when the document was composed; it is handed
        // to the publication step together with the two paths.
        string composedAgainstSha256 = composedAgainst.Sha256;

        // Sanitizing comes before the nesting check so that the check sees exactly the tree that
        // will be serialized.
        SanitizeXmpDocument(document);
        SytaRio.Services.Metadata.Xmp.XmpNesting.RefuseToWrite(document);

        // UTF-8 without a byte order mark. Entitize writes line-break characters that a parser
        // would otherwise normalize as character references, so they survive the read-back.
        var settings = new XmlWriterSettings
        {
            Async = true,
            Encoding = new UTF8Encoding(false),
            Indent = true,
            OmitXmlDeclaration = false,
            NewLineOnAttributes = false,
            NewLineHandling = NewLineHandling.Entitize,
        };

        // GetDirectoryName returns null for a root path; the empty fallback makes Path.Combine
        // yield a bare file name.
        string directoryPath = Path.GetDirectoryName(xmpPath) ?? string.Empty;
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(xmpPath);
        string extension = Path.GetExtension(xmpPath);
        // The temp file sits in the same directory and keeps the extension, so "photo.xmp" becomes
        // "photo.metadata.<32 hex digits>.xmp". The N format leaves out the hyphens.
        string tempPath = Path.Combine(
            directoryPath,
            $"{fileNameWithoutExtension}.metadata.{Guid.NewGuid():N}{extension}");

        bool hasExistingSidecar = composedAgainst.Existed;
        // A sidecar that did not exist at composition time is being created, so custody may refuse
        // here, before any backup or temp file exists.
        if (!hasExistingSidecar)
        {
            custody?.RefuseCreatingSomethingApprovedAsExisting(xmpPath);
        }

        // A guarded custody path is requested only when there is a previous revision to hold. The
        // request carries the captured length and hash so custody can match them to that revision.
        string? custodyPath = (hasExistingSidecar && custody is not null)
            ? await custody.RequestGuardedCustodyPathAsync(
                xmpPath,
                composedAgainst.Bytes.LongLength,
                composedAgainst.Sha256,
                ct).ConfigureAwait(false)
            : null;
        // The custody path doubles as the backup. Without custody, an existing sidecar gets a
        // scratch backup beside it. A new sidecar gets no backup because there is nothing earlier
        // to preserve.
        string? backupPath = custodyPath
            ?? (hasExistingSidecar
                ? Path.Combine(
                      directoryPath,
                      $"{fileNameWithoutExtension}.metadata-backup.{Guid.NewGuid():N}{extension}")
                : null);

        // These flags record how far the attempt got; the catch and finally blocks decide
        // restoration, journaling and deletion from them alone.
        bool backupTaken = false;
        bool moveMayHaveRun = false;
        bool published = false;
        bool keepBackup = false;

        try
        {
            if (backupPath is not null)
            {
                // The backup is written from the captured bytes rather than copied from disk, so
                // it holds exactly the revision the edit was composed against, even if the file
                // has since changed.
                await StandInFiles.WriteCaptureAsync(
                    backupPath,
                    composedAgainst.Bytes,
                    composedAgainst.Protections,
                    ct).ConfigureAwait(false);
                backupTaken = true;
            }

            // Seam: lets a test perturb the destination file immediately before the
            // temp sidecar is created.
            BeforeSidecarTempWriteForTests?.Invoke(xmpPath);
            // The temp file is created with the captured protections so that the published file
            // carries them too.
            await using (FileStream tempFileStream = StandInFiles.CreateCarrying(
                             tempPath, composedAgainst.Protections))
            await using (XmlWriter writer = XmlWriter.Create(tempFileStream, settings))
            {
                // The writer is flushed before the stream, because XmlWriter buffers and its
                // output reaches the FileStream only when it flushes.
                document.Save(writer);
                await writer.FlushAsync();
                await tempFileStream.FlushAsync(ct).ConfigureAwait(false);
            }
            // Reparsing the written bytes catches unreadable output; any exception here reaches
            // the catch block before publication has touched the destination.
            XDocument.Load(tempPath);

            PublicationReceipt? receipt;
            try
            {
                // Only a PublicationMoveException marks the destination as possibly already
                // altered; any other exception from publishing leaves moveMayHaveRun false.
                receipt = await GuardedPublication.PublishAsync(
                    tempPath,
                    xmpPath,
                    composedAgainstSha256,
                    null,
                    true,
                    ct).ConfigureAwait(false);
            }
            catch (PublicationMoveException)
            {
                // The flag is set before rethrowing so the catch block below restores from the
                // backup and the finally block keeps the temp file.
                moveMayHaveRun = true;
                throw;
            }
            published = true;

            // The first two branches make the same call: the second covers an existing sidecar for
            // which custody supplied no guarded path. A newly created sidecar is recorded as
            // created instead. Without custody, nothing is recorded.
            if (custody is not null && custodyPath is not null)
            {
                await custody.ConfirmCustodyAsync(xmpPath, receipt, null, ct).ConfigureAwait(false);
            }
            else if (custody is not null && hasExistingSidecar)
            {
                await custody.ConfirmCustodyAsync(xmpPath, receipt, null, ct).ConfigureAwait(false);
            }
            else if (custody is not null && !hasExistingSidecar)
            {
                await custody.RecordCreatedAsync(xmpPath, receipt, ct).ConfigureAwait(false);
            }
        }
        catch (Exception refusal)
        {
            // Restoration and retention only apply when a backup was written and publication did
            // not finish.
            if (!published && backupTaken && backupPath is not null)
            {
                // Copying back is attempted only after a move may have run. Otherwise the
                // destination was never touched by publication.
                if (moveMayHaveRun)
                {
                    TryRestoreWithoutOverwriting(backupPath, xmpPath);
                }
                // A missing destination, a length mismatch or a read error all count as different,
                // so the backup is kept. For example, if a move removed the target and the copy
                // back then failed, the backup survives and the warning below names it.
                keepBackup = !SameContent(xmpPath, backupPath);
                if (keepBackup)
                {
                    Serilog.Log.Warning(
                        "[SIDECAR] The write to '{XmpPath}' failed and it could not be established that the file is unchanged, so the revision taken before the attempt is retained at '{BackupPath}'.",
                        xmpPath,
                        backupPath);
                }
            }

            // The refusal is journaled only while the destination is known to be untouched;
            // custody is non-null whenever custodyPath is. CancellationToken.None lets the record
            // be written even when the failure was a cancellation.
            if (!published && custodyPath is not null && !moveMayHaveRun)
            {
                try
                {
                    await custody.RefusePublicationAsync(
                        xmpPath, refusal.Message, keepBackup, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception journalFailure)
                {
                    // A journal failure is logged rather than thrown, so the rethrow below still
                    // surfaces the original exception.
                    Serilog.Log.Warning(
                        journalFailure,
                        "[SIDECAR] The refused write to '{XmpPath}' could not be fully recorded in the journal.",
                        xmpPath);
                }
            }

            throw;
        }
        finally
        {
            // The temp file may be the only full copy of the new content after a move that may
            // have run, which is why moveMayHaveRun is passed along.
            StandInFiles.TryDeleteScratchUnlessItMayBeTheLastCopy(
                tempPath, moveMayHaveRun, xmpPath, null);
            // Custody owns retention when the backup doubles as the custody revision;
            // otherwise the backup is scratch with no remaining authority.
            if (custodyPath is null && !keepBackup && backupPath is not null)
            {
                // A scratch backup is removed after success or once the destination was shown to
                // match it. A custody-owned backup is never deleted here.
                SafeWriteScratch.TryDelete(backupPath);
            }
        }
    }

    /// <summary>
    /// With overwrite false, File.Copy throws if a file already exists at the target, so whatever
    /// is present there is left alone. Every failure is logged at debug level and swallowed,
    /// leaving the decision to the caller's content comparison.
    /// </summary>
    private static void TryRestoreWithoutOverwriting(string backupPath, string targetPath)
    {
        try
        {
            File.Copy(backupPath, targetPath, overwrite: false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[SIDECAR] Could not put the pre-write revision back at '{TargetPath}'.", targetPath);
        }
    }

    /// <summary>
    /// Compares two files byte for byte. A missing file, differing lengths, or an IO or access
    /// error all yield false. The length check avoids reading files that cannot match.
    /// </summary>
    private static bool SameContent(string left, string right)
    {
        try
        {
            var leftInfo = new FileInfo(left);
            var rightInfo = new FileInfo(right);
            if (!leftInfo.Exists || !rightInfo.Exists || leftInfo.Length != rightInfo.Length)
            {
                return false;
            }

            return File.ReadAllBytes(left).AsSpan().SequenceEqual(File.ReadAllBytes(right));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// PreserveWhitespace keeps the packet's existing whitespace, so an edit does not reflow
    /// untouched content.
    /// </summary>
    private static XDocument XmpDocumentOf(XmpProfile profile)
    {
        return XmpNesting.LoadEmbedded(profile.ToByteArray(), LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Returns the profile unchanged when it is null or has no bytes.
    /// </summary>
    private static XmpProfile? FoldedXmp(XmpProfile? profile)
    {
        byte[]? raw = profile?.ToByteArray();
        if (raw is not { Length: > 0 })
        {
            return profile;
        }

        byte[] folded = SytaRio.Services.Metadata.Xmp.XmpPacketNormalizer.Normalize(raw);
        // A reference comparison: a new profile is made only when the normalizer returned a
        // different array. Otherwise the original instance is returned.
        return folded != raw ? new XmpProfile(folded) : profile;
    }

    /// <summary>
    /// Returns the parsed embedded packet, or a fresh skeleton when the image has none.
    /// </summary>
    private static XDocument LoadOrCreateEmbeddedXmpDocument(XmpProfile? xmpProfile)
    {
        if (xmpProfile is not null)
        {
            try
            {
                // An InvalidDataException is let through as is; any other parse failure is wrapped
                // in one, so callers see a single exception type for an unreadable packet.
                return XmpDocumentOf(xmpProfile);
            }
            catch (Exception ex) when (ex is not InvalidDataException)
            {
                // Non-XML packet bytes: editing metadata would replace a packet that existed
                // with a freshly minted one, which destroys data rather than editing it.
                throw new InvalidDataException(
                    "The image's XMP packet cannot be read, so its metadata was not changed rather than replaced.", ex);
            }
        }

        // The skeleton declares the common prefixes on a single rdf:Description whose rdf:about is
        // empty, so later edits can add properties under those prefixes.
        return new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            new XElement(XmpMetaNamespace + "xmpmeta",
                new XAttribute(XNamespace.Xmlns + "x", XmpMetaNamespace),
                new XElement(RdfNamespace + "RDF",
                    new XAttribute(XNamespace.Xmlns + "rdf", RdfNamespace),
                    new XElement(RdfNamespace + "Description",
                        new XAttribute(RdfNamespace + "about", string.Empty),
                        new XAttribute(XNamespace.Xmlns + "dc", DcNamespace),
                        new XAttribute(XNamespace.Xmlns + "photoshop", PhotoshopNamespace),
                        new XAttribute(XNamespace.Xmlns + "xmp", XmpNamespace),
                        new XAttribute(XNamespace.Xmlns + "tiff", TiffNamespace),
                        new XAttribute(XNamespace.Xmlns + "exif", ExifNamespace),
                        new XAttribute(XNamespace.Xmlns + "Iptc4xmpCore", IptcCoreNamespace),
                        new XAttribute(XNamespace.Xmlns + "ic", SytaRioXmpNamespace)))));
    }

    /// <summary>
    /// Rewrites a property's value in place when it is held in an rdf:value form with qualifiers,
    /// and returns true. It returns false when there is nothing qualified to preserve, leaving the
    /// caller to write the plain form. It throws InvalidDataException for forms it cannot change
    /// without loss.
    /// </summary>
    private static bool SetQualifiedValue(XElement property, string value)
    {
        if (AnyValueSaidTwice(property))
        {
            throw new InvalidDataException(
                $"The XMP property {property.Name.LocalName} says its value in two ways at once; the metadata was not changed rather than guessed.");
        }

        // The holder may be the property element itself, which isPropertyItself records.
        XElement valueNode = NodeHolder(property);
        XAttribute? valueAttribute = valueNode.Attribute(RdfNamespace + "value");
        XElement? valueElement = valueNode.Element(RdfNamespace + "value");

        bool isPropertyItself = ReferenceEquals(valueNode, property);
        // The value counts as qualified if any of the following holds: the holder has qualifier
        // attributes; a separate holder has xml: attributes or is not rdf:Description; the holder
        // has a child other than rdf:value; or rdf:value itself carries qualifier or xml:
        // attributes.
        bool qualified = valueNode.Attributes().Any(IsValueQualifierAttribute)
            || (!isPropertyItself && valueNode.Attributes().Any(attribute => attribute.Name.Namespace == XNamespace.Xml))
            || (!isPropertyItself && valueNode.Name != RdfNamespace + "Description")
            || valueNode.Elements().Any(element => element.Name != RdfNamespace + "value")
            || (valueElement is not null
                && valueElement.Attributes().Any(attribute => IsValueQualifierAttribute(attribute)
                    || attribute.Name.Namespace == XNamespace.Xml));

        InvalidDataException Unchangeable()
        {
            return new InvalidDataException(
                "The XMP property " + property.Name.LocalName + " is a qualified value in a form this writer cannot change without losing a qualifier or making the packet invalid; the metadata was not changed.");
        }

        // An rdf:value with child elements, or with attributes other than namespace declarations,
        // xml: attributes, rdf:datatype and rdf:ID, has a format this writer would lose.
        bool hasDatatypeFormat = valueElement != null
            && (valueElement.Elements().Any()
                || valueElement.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration
                    && attribute.Name.Namespace != XNamespace.Xml
                    && attribute.Name != RdfNamespace + "datatype"
                    && attribute.Name != RdfNamespace + "ID"));
        if (hasDatatypeFormat)
        {
            throw Unchangeable();
        }

        if (IsStructureForm(property))
        {
            throw Unchangeable();
        }

        // Returning false here also covers a qualified holder that has no rdf:value at all.
        if (!qualified || (valueAttribute is null && valueElement is null))
        {
            return false;
        }

        // A value given both as an attribute and as an element is ambiguous, so it is refused.
        if (valueAttribute is not null && valueElement is not null)
        {
            throw Unchangeable();
        }

        if (valueAttribute is not null)
        {
            // When the property element itself carries rdf:value, child elements would be
            // qualifiers or content that cannot be kept alongside it. Text is cleared so that only
            // the attribute states the value.
            if (isPropertyItself && property.Elements().Any())
            {
                throw Unchangeable();
            }

            if (isPropertyItself)
            {
                valueNode.RemoveNodes();
            }

            valueAttribute.Value = value;
            return true;
        }

        // Not null here: both-null returned false above, and the attribute case has already
        // returned.
        valueElement!.Value = value;
        return true;
    }

    /// <summary>
    /// Empties a property so a new form can be written into it. Namespace declarations and xml:lang
    /// stay so that prefixes and the property's language still resolve.
    /// </summary>
    private static void ClearPropertyForm(XElement property)
    {
        property.RemoveNodes();
        foreach (XAttribute attribute in property.Attributes().Where(attribute =>
            !attribute.IsNamespaceDeclaration && attribute.Name != XNamespace.Xml + "lang").ToList())
        {
            attribute.Remove();
        }
    }

    /// <summary>
    /// Writes the x-default entry of a language alternative and keeps every other language. For
    /// example, x-default "A" and de-DE "B" set to "C" become x-default "C" followed by de-DE "B".
    /// A blank value removes the property only if no other language remains; otherwise an empty
    /// x-default is written.
    /// </summary>
    private static void SetXmpLangAltValue(XElement description, XName propertyName, string? value)
    {
        value = SanitizeXmlText(value);
        // Removing the attribute form first leaves the property stated in at most one way.
        RemoveXmpAttributeForm(description, propertyName);
        XElement? existing = description.Element(propertyName);
        RefuseQualifiedContainer(existing, propertyName, allowLangAltQualifiers: true);
        // Copies are taken because ClearPropertyForm below detaches the original items.
        List<XElement> preservedLanguageAlternatives =
            existing?.Element(RdfAltName)?
                .Elements(RdfListItemName)
                .Where(item => !IsDefaultAlternative(item))
                .Select(item => new XElement(item))
                .ToList() ?? [];

        if (string.IsNullOrWhiteSpace(value))
        {
            if (preservedLanguageAlternatives.Count == 0)
            {
                existing?.Remove();
                return;
            }

            value = string.Empty;
        }

        // An existing element is rebuilt where it stands. A new one is appended to the description
        // only after it has been filled.
        if (existing is null)
        {
            existing = new XElement(propertyName);
        }

        ClearPropertyForm(existing);
        existing.Add(new XElement(RdfAltName,
            new XElement(RdfListItemName,
                new XAttribute(XmlLangName, "x-default"),
                value.Trim()),
            preservedLanguageAlternatives));
        if (existing.Parent is null)
        {
            description.Add(existing);
        }
    }

    /// <summary>
    /// Replaces an array property with the given items in the caller's container, for example a Bag
    /// or a Seq. Values are sanitized and blank ones dropped, but unlike the language alternative
    /// they are not trimmed, and duplicates stay. If no value remains, the property is removed.
    /// </summary>
    private static void SetXmpArrayValues(
        XElement description,
        XName propertyName,
        XName containerName,
        IReadOnlyList<string?> values)
    {
        List<string> cleanValues = [.. values.Select(SanitizeXmlText).Where(value => !string.IsNullOrWhiteSpace(value)).Cast<string>()];

        // Removing the attribute form first means the element form written below is the only
        // statement of the property.
        RemoveXmpAttributeForm(description, propertyName);
        XElement? existing = description.Element(propertyName);
        RefuseQualifiedContainer(existing, propertyName, allowLangAltQualifiers: false);

        if (cleanValues.Count == 0)
        {
            existing?.Remove();
            return;
        }

        if (existing is null)
        {
            existing = new XElement(propertyName);
        }

        ClearPropertyForm(existing);
        existing.Add(new XElement(containerName, cleanValues.Select(value => new XElement(RdfListItemName, value))));

        if (existing.Parent is null)
        {
            description.Add(existing);
        }
    }

    /// <summary>
    /// Returns null when the document has no description or no description asserts anything, so an
    /// empty packet is not embedded. Encoding.UTF8 carries a byte order mark preamble, unlike the
    /// sidecar writer's UTF8Encoding(false).
    /// </summary>
    private static XmpProfile? BuildEmbeddedXmpProfile(XDocument document)
    {
        SanitizeXmpDocument(document);
        if (GetRawXmpDescription(document) is null || !document.Descendants(RdfNamespace + "Description").Any(SaysAnything))
        {
            return null;
        }

        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings
        {
            Encoding = Encoding.UTF8,
            Indent = true,
            NewLineHandling = NewLineHandling.Entitize,
        }))
        {
            // The writer is disposed at the end of this block, which flushes it before the stream
            // is read by ToArray.
            document.Save(writer);
        }

        return new XmpProfile(stream.ToArray());
    }

    /// <summary>
    /// Whether a description asserts any XMP value at all. A whitespace-only attribute value
    /// counts as nothing, and neither do namespace declarations or <c>rdf:about</c>.
    /// </summary>
    private static bool SaysAnything(XElement description)
    {
        // Any child element counts, even an empty one.
        return description.Elements().Any()
               || description.Attributes().Any(attribute =>
                   !attribute.IsNamespaceDeclaration
                   && attribute.Name != (RdfNamespace + "about")
                   && !string.IsNullOrWhiteSpace(attribute.Value));
    }

    // IPTC-IIM editing remains limited to values the binary packet can store directly.
    private static void RewriteLegacyCompatibleIptcProfile(
        IptcProfile? iptcProfile,
        IReadOnlyDictionary<string, FileMetadataField> iptcFields,
        IReadOnlySet<string> edited)
    {
        // With no IPTC-IIM profile there is nothing to keep compatible, so no tags are created.
        if (iptcProfile is null)
        {
            return;
        }

        // Only definitions that map to IIM tags and whose key was edited are rewritten; all other
        // tags keep their bytes.
        foreach (IptcFieldDefinition definition in IptcDefinitions.Where(definition =>
                     definition.Tags.Length > 0 && edited.Contains(definition.Key)))
        {
            // An edited key with no field yields null, which normalizes to empty and so clears the
            // tags.
            iptcFields.TryGetValue(definition.Key, out FileMetadataField? existingField);
            string normalizedValue = NormalizeIptcCompatibilityValue(definition.Key, existingField?.Value);
            SetIptcDefinitionValue(iptcProfile, definition, normalizedValue);
        }
    }

    /// <summary>
    /// Trims the value and fits it to the tag's IIM byte limit. Blank input becomes empty, and a
    /// missing or non-positive limit leaves the trimmed text as is. Keywords are limited one by
    /// one, then blanks and exact duplicates are dropped: with a limit of 3, "cat, cats, cat"
    /// becomes "cat".
    /// </summary>
    private static string NormalizeIptcCompatibilityValue(string tagKey, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string trimmed = value.Trim();

        if (!IptcLegacyByteLimits.TryGetValue(tagKey, out int maxBytes) || maxBytes <= 0)
        {
            return trimmed;
        }

        if (string.Equals(tagKey, nameof(IptcTag.Keywords), StringComparison.Ordinal))
        {
            List<string> normalizedKeywords = SplitKeywordText(trimmed)
                .Select(keyword => TruncateUtf8(keyword.Trim(), maxBytes))
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            return string.Join(", ", normalizedKeywords);
        }

        return TruncateUtf8(trimmed, maxBytes);
    }

    /// <summary>
    /// Cuts the text to at most maxBytes UTF-8 bytes without splitting a character. "naïve" is 6
    /// bytes because ï takes two, so with a limit of 5 it becomes "naïv". The final Trim can make
    /// the result shorter still.
    /// </summary>
    private static string TruncateUtf8(string trimmed, int maxBytes)
    {
        if (string.IsNullOrEmpty(trimmed) || Encoding.UTF8.GetByteCount(trimmed) <= maxBytes)
        {
            return trimmed;
        }

        var truncated = new StringBuilder(trimmed.Length);
        int usedBytes = 0;

        // Runes are used so a surrogate pair is kept or dropped as a whole; the loop stops at the
        // first rune that would go over the limit.
        foreach (Rune rune in trimmed.EnumerateRunes())
        {
            byte[] runeBytes = Encoding.UTF8.GetBytes(rune.ToString());
            if (usedBytes + runeBytes.Length > maxBytes)
            {
                break;
            }

            truncated.Append(rune.ToString());
            usedBytes += runeBytes.Length;
        }

        return truncated.ToString().Trim();
    }

    /// <summary>
    /// Every tag of the definition is removed first, so a blank value clears the field, and no
    /// earlier repetitions survive a new value.
    /// </summary>
    private static void SetIptcDefinitionValue(IptcProfile iptcProfile, IptcFieldDefinition definition, string newValue)
    {
        if (definition.Tags.Length == 0)
        {
            return;
        }

        foreach (IptcTag tag in definition.Tags)
        {
            iptcProfile.RemoveValue(tag);
        }

        if (string.IsNullOrWhiteSpace(newValue))
        {
            return;
        }

        switch (definition.Key)
        {
            case "CreatedDateTime":
            case "ReleaseDateTime":
            {
                // Three layouts are accepted with the invariant culture. The date goes into the
                // first tag as yyyyMMdd and, when a second tag exists, the time goes into it as
                // HHmmss.
                if (!DateTime.TryParseExact(
                        newValue.Trim(),
                        ["dd.MM.yyyy HH:mm:ss", "yyyyMMdd HHmmss", "yyyy-MM-dd HH:mm:ss"],
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime parsedDate))
                {
                    throw new InvalidOperationException($"The IPTC field '{definition.DisplayName}' expects date and time.");
                }

                iptcProfile.SetValue(definition.Tags[0], parsedDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture), true);
                if (definition.Tags.Length > 1)
                {
                    iptcProfile.SetValue(definition.Tags[1], parsedDate.ToString("HHmmss", CultureInfo.InvariantCulture), true);
                }
                break;
            }

            default:
                // Keywords, supplemental categories and subject references are split and stored
                // one repetition per item; every other single-tag field stores the trimmed text
                // once.
                if (definition.Tags.Length == 1 &&
                    definition.Tags[0] == IptcTag.Keywords)
                {
                    foreach (string keyword in SplitKeywordText(newValue))
                    {
                        iptcProfile.SetValue(definition.Tags[0], keyword, false);
                    }
                }
                else if (definition.Tags.Length == 1 &&
                    (definition.Tags[0] == IptcTag.SupplementalCategories ||
                     definition.Tags[0] == IptcTag.SubjectReference))
                {
                    foreach (string item in SplitMultiValueText(newValue))
                    {
                        iptcProfile.SetValue(definition.Tags[0], item, false);
                    }
                }
                else
                {
                    iptcProfile.SetValue(definition.Tags[0], newValue.Trim(), true);
                }
                break;
        }
    }

    /// <summary>
    /// Collects every public static ExifTag&lt;T&gt; property by reflection, keeps only those named
    /// in ExifDisplayOrder, and sorts them by their position there. The value type is the generic
    /// argument T. A name repeated in ExifDisplayOrder makes ToDictionary throw.
    /// </summary>
    private static IReadOnlyList<ExifFieldDefinition> BuildExifDefinitions()
    {
        var orderLookup = ExifDisplayOrder
            .Select((name, index) => new { name, index })
            .ToDictionary(item => item.name, item => item.index, StringComparer.Ordinal);

        return typeof(SytaRio.Services.Imaging.Metadata.Profiles.Exif.ExifTag)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(property => property.CanRead && property.PropertyType.IsGenericType)
            .Where(property => property.PropertyType.GetGenericTypeDefinition() == typeof(SytaRio.Services.Imaging.Metadata.Profiles.Exif.ExifTag<>))
            .Select(property => new ExifFieldDefinition(
                property.Name,
                property.GetValue(null) ?? throw new InvalidOperationException($"Failed to get EXIF tag '{property.Name}'."),
                property.PropertyType.GetGenericArguments()[0]))
            .Where(definition => orderLookup.ContainsKey(definition.Name))
            .OrderBy(definition => orderLookup[definition.Name])
            .ToList();
    }

    /// <summary>
    /// The XMP value, when present, is shown in place of the binary EXIF value. StoredValue is set
    /// only for a binary value whose storage form differs from what is shown. For example, a stored
    /// value the same as the display text gives null.
    /// </summary>
    private static FileMetadataField CreateExifField(
        ExifFieldDefinition definition,
        IReadOnlyDictionary<string, IExifValue> valuesByTag,
        IReadOnlyDictionary<string, string> xmpExifValues,
        bool canWrite)
    {
        valuesByTag.TryGetValue(definition.Name, out IExifValue? exifValue);
        object? rawValue = exifValue is null ? null : GetExifRawValue(exifValue);
        // A present XMP entry wins even when it is an empty string.
        string currentValue = xmpExifValues.TryGetValue(definition.Name, out string? xmpValue)
            ? xmpValue
            : rawValue is null ? string.Empty : FormatValue(definition.Name, rawValue);
        string? storedValue = xmpExifValues.ContainsKey(definition.Name) || rawValue is null
            ? null
            : FormatStorageValue(rawValue);
        return new FileMetadataField
        {
            Section = "EXIF",
            GroupName = GetExifGroupName(definition.Name),
            TagKey = definition.Name,
            DisplayName = GetExifDisplayName(definition.Name),
            Value = currentValue,
            StoredValue = string.Equals(storedValue, currentValue, StringComparison.Ordinal) ? null : storedValue,
            ValueTypeName = GetFriendlyTypeName(definition.ValueType),
            IsEditable = canWrite
                && EditableExifTags.Contains(definition.Name)
                && IsEditableValueType(definition.ValueType),
        };
    }

    /// <summary>
    /// Mirrors the EXIF field: an XMP value wins over the IIM tags, and StoredValue is kept only
    /// when it differs from the shown text. The placeholder is worked out from the shown value and
    /// the EXIF values.
    /// </summary>
    private static FileMetadataField CreateIptcField(
        IptcFieldDefinition definition,
        IptcProfile? iptcProfile,
        IReadOnlyDictionary<string, string> xmpIptcValues,
        IReadOnlyDictionary<string, IExifValue> exifValuesByTag,
        bool canWrite)
    {
        string currentValue = xmpIptcValues.TryGetValue(definition.Key, out string? xmpValue)
            ? xmpValue
            : FormatIptcDisplayValue(definition, iptcProfile);
        string? storedValue = xmpIptcValues.ContainsKey(definition.Key)
            ? null
            : FormatIptcStorageValue(definition, iptcProfile);
        string? placeholderText = GetIptcPlaceholderText(definition, currentValue, exifValuesByTag);
        return new FileMetadataField
        {
            Section = "IPTC",
            GroupName = definition.GroupName,
            TagKey = definition.Key,
            DisplayName = definition.DisplayName,
            Value = currentValue,
            StoredValue = string.Equals(storedValue, currentValue, StringComparison.Ordinal) ? null : storedValue,
            PlaceholderText = placeholderText,
            ValueTypeName = GetIptcValueTypeName(definition),
            IsEditable = canWrite && definition.IsEditable,
        };
    }

    /// <summary>
    /// Builds a read-only EXIF field showing the raw storage form rather than the display format,
    /// again preferring an XMP value. It has no separate StoredValue.
    /// </summary>
    private static FileMetadataField CreateStorageExifField(
        ExifFieldDefinition definition,
        IReadOnlyDictionary<string, IExifValue> valuesByTag,
        IReadOnlyDictionary<string, string> xmpExifValues)
    {
        valuesByTag.TryGetValue(definition.Name, out IExifValue? exifValue);
        string currentValue = xmpExifValues.TryGetValue(definition.Name, out string? xmpValue)
            ? xmpValue
            : exifValue is null ? string.Empty : FormatStorageValue(GetExifRawValue(exifValue));
        return new FileMetadataField
        {
            Section = "EXIF",
            GroupName = GetExifGroupName(definition.Name),
            TagKey = definition.Name,
            DisplayName = GetExifDisplayName(definition.Name),
            Value = currentValue,
            ValueTypeName = GetFriendlyTypeName(definition.ValueType),
            IsEditable = false,
        };
    }

    /// <summary>
    /// The read-only IPTC counterpart: it shows the storage form or the XMP value, with no
    /// placeholder and no StoredValue.
    /// </summary>
    private static FileMetadataField CreateStorageIptcField(
        IptcFieldDefinition definition,
        IptcProfile? iptcProfile,
        IReadOnlyDictionary<string, string> xmpIptcValues)
    {
        string currentValue = xmpIptcValues.TryGetValue(definition.Key, out string? xmpValue)
            ? xmpValue
            : FormatIptcStorageValue(definition, iptcProfile);
        return new FileMetadataField
        {
            Section = "IPTC",
            GroupName = definition.GroupName,
            TagKey = definition.Key,
            DisplayName = definition.DisplayName,
            Value = currentValue,
            PlaceholderText = null,
            ValueTypeName = GetIptcValueTypeName(definition),
            IsEditable = false,
        };
    }

}
