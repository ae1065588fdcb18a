/*
 * Writes edited metadata back into image files and turns the raw strings of field edits into typed
 * values. Values are parsed by TryConvertStringToType and its rational helpers, and EXIF values
 * are set through a reflected generic SetValue. There are two save paths. SaveInPlaceAsync
 * re-encodes a decoded RasterImage to a temp file and swaps it in with File.Replace.
 * SaveJpegMetadataOnlyInPlaceAsync rebuilds only the metadata segments of the original JPEG bytes,
 * validates the result and publishes it through GuardedPublication;
 * CanRewriteJpegMetadataWithoutReencoding tells whether this path applies. Both paths copy the
 * original before any replace and clear their scratch files in finally blocks.
 */
using SytaRio.Core.Exceptions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SytaRio.Services.Metadata.Jpeg;
using SytaRio.Services.Metadata.Iptc;
using SytaRio.Services.MetadataBlocks;
using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// Maps one raw edit string onto targetType and returns false instead of throwing when the text
    /// does not parse or the type has no branch. On failure, value is null or the default that the
    /// failed TryParse left.
    /// </summary>
    private static bool TryConvertStringToType(string rawValue, Type targetType, out object? value)
    {
        // Nullable targets such as int? are parsed as their underlying type, so "7" fills an int?
        // field with 7.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type == typeof(string))
        {
            value = rawValue;
            return true;
        }

        if (type == typeof(Number))
        {
            // Number accepts only non-negative integers that fit in a uint, so "-1" and
            // "4294967296" both return false. The parsed uint is then converted to Number.
            if (uint.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            {
                value = (Number)n;
                return true;
            }

            value = null;
            return false;
        }

        if (type == typeof(Rational))
        {
            if (TryParseRational(rawValue, out var r)) { value = r; return true; }
            value = null;
            return false;
        }

        if (type == typeof(SignedRational))
        {
            if (TryParseSignedRational(rawValue, out var sr)) { value = sr; return true; }
            value = null;
            return false;
        }

        if (type == typeof(byte))
        {
            var parsed = byte.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(sbyte))
        {
            var parsed = sbyte.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(short))
        {
            var parsed = short.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(ushort))
        {
            var parsed = ushort.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(int))
        {
            var parsed = int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(uint))
        {
            var parsed = uint.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(long))
        {
            var parsed = long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(ulong))
        {
            var parsed = ulong.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(float))
        {
            // The floating types accept a decimal point, an exponent and thousands separators
            // under the invariant culture, so "1,234.5" parses as 1234.5 in any user locale.
            var parsed = float.TryParse(
                rawValue,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(double))
        {
            var parsed = double.TryParse(
                rawValue,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(decimal))
        {
            var parsed = decimal.TryParse(
                rawValue,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(bool))
        {
            var parsed = bool.TryParse(rawValue, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(DateTime))
        {
            // Unlike numbers, dates follow the current culture, so the same text can parse
            // differently on machines with other regional settings.
            var parsed = DateTime.TryParse(rawValue, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var v);
            value = v;
            return parsed;
        }

        if (type == typeof(DateTimeOffset))
        {
            var parsed = DateTimeOffset.TryParse(rawValue, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var v);
            value = v;
            return parsed;
        }

        if (type.IsEnum)
        {
            try
            {
                // Enum.Parse matches names case-insensitively and also accepts numeric text and
                // comma-separated flag names. Any exception it throws becomes a false return.
                value = Enum.Parse(type, rawValue, ignoreCase: true);
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        // No other target type can be converted.
        value = null;
        return false;
    }

    /// <summary>
    /// These throwing wrappers are for callers that treat a bad rational as an error instead of
    /// branching on a bool.
    /// </summary>
    private static Rational ParseRational(string rawValue)
    {
        if (TryParseRational(rawValue, out var r))
        {
            return r;
        }

        throw new InvalidOperationException($"The value '{rawValue}' is not a valid rational.");
    }

    private static SignedRational ParseSignedRational(string rawValue)
    {
        if (TryParseSignedRational(rawValue, out var r))
        {
            return r;
        }

        throw new InvalidOperationException($"The value '{rawValue}' is not a valid signed rational.");
    }

    /// <summary>
    /// Accepts "numerator/denominator" when both parts are unsigned integers and the denominator is
    /// non-zero; " 1 / 250 " gives 1/250 after trimming. Any other text falls back to a decimal
    /// parse converted by Rational.FromDouble.
    /// </summary>
    private static bool TryParseRational(string rawValue, out Rational rational)
    {
        if (rawValue.Contains('/'))
        {
            // Splitting into at most two parts leaves any further slash in the second segment, so
            // "1/2/3" fails the uint parse there.
            var segments = rawValue.Split('/', 2, StringSplitOptions.TrimEntries);
            if (segments.Length == 2 &&
                uint.TryParse(segments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var numerator) &&
                uint.TryParse(segments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var denominator) &&
                denominator != 0)
            {
                rational = new Rational(numerator, denominator);
                return true;
            }
        }

        // This is also reached when the slash form fails. Such text still contains '/', which
        // double.TryParse rejects, so "1/0" and "-1/2" return false.
        if (double.TryParse(
                rawValue,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var decimalValue))
        {
            rational = Rational.FromDouble(decimalValue);
            return true;
        }

        rational = default;
        return false;
    }

    /// <summary>
    /// Same shape as TryParseRational but with int parts, so "-1/3" is accepted and a part outside
    /// the int range is not.
    /// </summary>
    private static bool TryParseSignedRational(string rawValue, out SignedRational rational)
    {
        if (rawValue.Contains('/'))
        {
            var segments = rawValue.Split('/', 2, StringSplitOptions.TrimEntries);
            if (segments.Length == 2 &&
                int.TryParse(segments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var numerator) &&
                int.TryParse(segments[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var denominator) &&
                denominator != 0)
            {
                rational = new SignedRational(numerator, denominator);
                return true;
            }
        }

        if (double.TryParse(
                rawValue,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var decimalValue))
        {
            rational = SignedRational.FromDouble(decimalValue);
            return true;
        }

        rational = default;
        return false;
    }

    /// <summary>
    /// Calls the generic ExifProfile.SetValue&lt;T&gt;(tag, value) with T taken from the tag's
    /// runtime type, because both tag and value arrive as object.
    /// </summary>
    private static void InvokeExifSetValue(ExifProfile profile, object tag, object value)
    {
        // Looks up the open generic public instance SetValue with two parameters on every call.
        // First throws InvalidOperationException if no such overload exists.
        var setMethod = typeof(ExifProfile).GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .First(method => method.Name == nameof(ExifProfile.SetValue) && method.IsGenericMethodDefinition && method.GetParameters().Length == 2);
        if (!TryGetExifTagValueType(tag, out var valueType))
        {
            throw new InvalidOperationException($"The EXIF tag '{tag}' does not expose a writable typed value.");
        }
        // A value whose runtime type does not match T, or an exception thrown inside SetValue,
        // surfaces from Invoke at run time; inner exceptions arrive wrapped in
        // TargetInvocationException.
        _ = setMethod.MakeGenericMethod(valueType).Invoke(profile, [tag, value]);
    }

    /// <summary>
    /// Reads T from a closed generic tag type with exactly one type argument. A non-generic tag, or
    /// one with several arguments, returns false and sets valueType to object.
    /// </summary>
    private static bool TryGetExifTagValueType(object tag, out Type valueType)
    {
        Type[] genericArguments = tag.GetType().GetGenericArguments();
        if (genericArguments.Length == 1)
        {
            valueType = genericArguments[0];
            return true;
        }

        valueType = typeof(object);
        return false;
    }

    /// <summary> Saves <paramref name="image"/> to <paramref name="filePath"/> through a temp file and a replace, keeping a backup copy of the original until the replace has succeeded. </summary>
    private static async Task SaveInPlaceAsync(RasterImage image, string filePath, IFileWriteCustody? custody, bool safeWrites, CancellationToken ct)
    {
        // Without safe writes, the temp and backup files may go to a sidecar directory; with safe
        // writes they stay beside the file.
        var tempDirectoryPath = ResolveMetadataTempDirectory(filePath, safeWrites);
        var tempPath = BuildMetadataTempPath(filePath, tempDirectoryPath, safeWrites);
        // Custody is asked for a path before anything is touched. When that path is on the file's
        // volume it also serves as the backup, so the original is copied only once and that copy
        // outlives this method.
        var custodyPath = custody == null ? null : await custody.RequestCustodyPathAsync(filePath, ct).ConfigureAwait(false);
        bool custodyIsSameVolume = custodyPath != null && IsSameVolume(filePath, custodyPath);
        var backupPath = custodyIsSameVolume ? custodyPath! : BuildMetadataBackupPath(filePath, tempDirectoryPath, safeWrites);
        var originalReplaced = false;

        try
        {
            // The backup is taken first, so a failure while encoding or replacing leaves the
            // original either untouched or recoverable from the backup.
            File.Copy(filePath, backupPath, overwrite: true);
            if (safeWrites) SafeWriteScratch.TryHide(backupPath);

            // A custody path on another volume cannot serve as File.Replace's backup, so it
            // receives its own copy of the original.
            if (custodyPath != null && !custodyIsSameVolume)
            {
                File.Copy(filePath, custodyPath, overwrite: true);
            }

            // The image is encoded to tempPath, whose name keeps the file's extension, so the
            // encoder chosen from that extension matches the destination's format.
            await SaveImageWithMatchingEncoderAsync(image, tempPath, ct);
            // File.Replace moves the current destination into backupPath, overwriting the earlier
            // copy with the same original content, and then moves the temp file into place.
            ReplaceFileWithRetries(tempPath, filePath, backupPath);
            originalReplaced = true;
            if (custodyPath != null)
            {
                await custody!.ConfirmCustodyAsync(filePath, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // This is reached after a successful replace only when custody confirmation fails. The
            // replaced file is then overwritten from the backup, so the destination again holds
            // the original.
            if (originalReplaced && File.Exists(backupPath))
            {
                File.Copy(backupPath, filePath, overwrite: true);
            }

            throw;
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            // A same-volume custody backup is left for the custody to own. Any other backup, and
            // the temp file, are removed whether the save succeeded or not.
            if (!custodyIsSameVolume && File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }
        }
    }

    // True when both paths resolve to the same volume/device.
    private static bool IsSameVolume(string firstPath, string secondPath) => SafeWriteScratch.IsSameVolume(firstPath, secondPath);

    /// <summary>
    /// An empty update list also qualifies, because All is true for no items. Section names are
    /// compared case-sensitively, so a section named "iptc" makes this return false.
    /// </summary>
    private static bool CanRewriteJpegMetadataWithoutReencoding(string filePath, IReadOnlyList<FileMetadataFieldUpdate> updates)
    {
        return IsJpegExtension(filePath) && updates.All(static update => string.Equals(update.Field.Section, "IPTC", StringComparison.Ordinal)
                                                                        || string.Equals(update.Field.Section, "EXIF", StringComparison.Ordinal));
    }

    /// <summary>
    /// Only the extension decides; the file's contents are not inspected.
    /// </summary>
    private static bool IsJpegExtension(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task SaveJpegMetadataOnlyInPlaceAsync(
        string filePath,
        byte[] composedAgainst,
        StandInFiles.FileProtections composedAgainstProtections,
        byte[]? iptcData,
        XmpProfile? xmpProfile,
        ExifProfile? exifProfile,
        bool rewriteIptc,
        IFileWriteCustody? custody,
        bool safeWrites,
        CancellationToken ct)
    {
        var tempDirectoryPath = ResolveMetadataTempDirectory(filePath, safeWrites);
        var tempPath = BuildMetadataTempPath(filePath, tempDirectoryPath, safeWrites);
        // Hashed once, from the same bytes the revision is written from: what the guarded copy operations refuse to overwrite against, and the provenance the revision carries out of this service.
        var composedAgainstSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(composedAgainst)).ToLowerInvariant();
        // The custody receives the original's length and hash, so its copy can be tied to the
        // exact bytes the rewrite was composed against.
        var custodyPath = custody == null ? null : await custody.RequestGuardedCustodyPathAsync(filePath, composedAgainst.Length, composedAgainstSha256, ct).ConfigureAwait(false);
        // When custody supplies a path, that path is also the revision; otherwise a scratch backup
        // path is built.
        var backupPath = custodyPath ?? BuildMetadataBackupPath(filePath, tempDirectoryPath, safeWrites);
        // These flags steer the catch and finally blocks: whether the revision exists, whether the
        // publication move may have touched the destination, whether publication completed, and
        // whether the revision must survive a failure.
        var backupTaken = false;
        var moveMayHaveRun = false;
        var published = false;
        var keepBackup = false;

        try
        {
            // The revision is written from composedAgainst rather than reread from disk, so it
            // matches exactly the bytes the rewrite starts from and the hash computed above.
            await StandInFiles.WriteCaptureAsync(backupPath, composedAgainst, composedAgainstProtections, ct).ConfigureAwait(false);
            if (safeWrites && custodyPath == null) SafeWriteScratch.TryHide(backupPath);
            backupTaken = true;

            // Only metadata segments are rebuilt and the scan data is copied byte for byte, so the
            // image itself is not re-encoded.
            var rewrittenBytes = RewriteJpegMetadataProfiles(composedAgainst, iptcData, xmpProfile, exifProfile, rewriteIptc);
            // Test hooks, invoked only when set, that let tests corrupt the rewritten bytes or
            // observe the staged file.
            CorruptJpegStageForTests?.Invoke(filePath, rewrittenBytes);
            await StandInFiles.WriteCaptureAsync(tempPath, rewrittenBytes, composedAgainstProtections, ct).ConfigureAwait(false);
            // Hashed from the bytes staged for publication: receipts and the custody entry describe what publication moved.
            var rewrittenSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(rewrittenBytes)).ToLowerInvariant();
            AfterJpegStageWrittenForTests?.Invoke(filePath, tempPath);
            // Validation runs on the in-memory bytes before publication, so a candidate that does
            // not decode throws here and the destination is never touched.
            ValidateJpegStageOrThrow(rewrittenBytes, filePath, rewriteIptc);
            PublicationReceipt publishedReceipt;
            try
            {
                publishedReceipt = await GuardedPublication.PublishAsync(tempPath, filePath, composedAgainstSha256, rewrittenSha256, carryTheReplacedFilesIdentity: true, ct).ConfigureAwait(false);
            }
            catch (PublicationMoveException)
            {
                // The move primitive raised: the destination may hold the staged bytes, or nothing at all.
                moveMayHaveRun = true;
                throw;
            }

            // From here on, a failure in custody confirmation is rethrown without any restore or
            // revision check.
            published = true;

            if (custody != null)
            {
                await custody.ConfirmCustodyAsync(filePath, publishedReceipt, composedAgainstSha256, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // The revision was taken, so what the file finally holds is checked against it. The revision is kept unless the file provably left it unchanged.
            if (!published && backupTaken)
            {
                if (moveMayHaveRun)
                {
                    // The failure came after the publication move had possibly run. Restore only if the destination is absent.
                    TryRestoreWithoutOverwriting(backupPath, filePath);
                }

                // The revision is deleted only when the destination is shown to hold the same
                // content as the revision; otherwise it is kept and the warning names its path.
                keepBackup = !SameContent(filePath, backupPath);
                if (keepBackup)
                {
                    Serilog.Log.Warning("[JPEG] The metadata write to '{FilePath}' failed and it could not be established that the file is unchanged, so the revision taken before the attempt is retained at '{BackupPath}'.", filePath, backupPath);
                }
            }

            // A failed move is not recorded as a refusal, because the destination's state is
            // unknown at that point.
            if (!published && custodyPath != null && !moveMayHaveRun)
            {
                // The move never ran: record with the custody that nothing was published.
                try
                {
                    // CancellationToken.None lets the refusal be recorded even when the failure
                    // was itself a cancellation. A failure to record is only logged, so the
                    // original exception is still rethrown.
                    await custody!.RefusePublicationAsync(filePath, ex.Message, keepBackup, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception refuseEx)
                {
                    Serilog.Log.Warning(refuseEx, "[JPEG] The metadata write to '{FilePath}' published nothing, and recording that failed.", filePath);
                }
            }

            throw;
        }
        finally
        {
            // The stage is removed unless a move that may have run makes it possibly the only
            // remaining copy of the new content.
            StandInFiles.TryDeleteScratchUnlessItMayBeTheLastCopy(tempPath, moveMayHaveRun, filePath, null);
            // Revisions held at a custody path are never deleted here.
            if (custodyPath == null && !keepBackup)
            {
                StandInFiles.TryDeleteScratch(backupPath, null);
            }
        }
    }

    /// <summary>
    /// Proves a staged candidate decodes before it is allowed to replace the user's file. A rewrite that changed the IPTC profile must
    /// also carry one that reads back.
    /// </summary>
    internal static void ValidateJpegStageOrThrow(byte[] rewrittenBytes, string filePath, bool iptcRewritten)
    {
        // A read-only stream over the candidate bytes; the staged file is not reopened.
        using var stagedRaster = new MemoryStream(rewrittenBytes, writable: false);
        RasterImage staged;
        try
        {
            staged = RasterImage.Load(stagedRaster);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"The rewritten metadata for '{Path.GetFileName(filePath)}' did not produce a readable JPEG, so nothing was published.", ex);
        }

        using (staged)
        {
            if (iptcRewritten)
            {
                // The check receives both the raw candidate bytes and the IPTC data the decoder
                // found, which is null when the decoder found no IPTC profile.
                JpegIptcCopies.RequireReadable(rewrittenBytes, staged.Metadata.IptcProfile?.Data);
            }
        }
    }

    /// <summary>
    /// Chooses the encoder from filePath's extension. JPEG gets explicit quality and interleaving
    /// settings; every other extension goes through image.SaveAsync with the path.
    /// </summary>
    private static async Task SaveImageWithMatchingEncoderAsync(
        RasterImage image,
        string filePath,
        CancellationToken ct)
    {
        var extension = Path.GetExtension(filePath);
        if (string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            // File.Create truncates any existing file at the path.
            await using var output = File.Create(filePath);
            await image.SaveAsJpegAsync(output, new SytaRio.Services.Imaging.Formats.Jpeg.JpegEncoder
            {
                Quality = 95,
                Interleaved = true
            }, ct);
            return;
        }

        await image.SaveAsync(filePath, ct);
    }

    /// <summary>
    /// Picks the directory for scratch files. A bare file name yields an empty directory, which
    /// makes the scratch names relative to the process's current directory.
    /// </summary>
    private static string ResolveMetadataTempDirectory(string filePath, bool safeWrites)
    {
        var directoryPath = Path.GetDirectoryName(filePath) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return directoryPath;
        }

        // A safe write's stage and revision stay beside the destination.
        if (safeWrites)
        {
            return directoryPath;
        }

        // Any failure while resolving the sidecar directory falls back to the file's own directory
        // instead of aborting the save.
        try
        {
            return CatalogStoragePathResolver.ResolveSidecarDirectory(directoryPath, useSharedGovernedData: true);
        }
        catch
        {
            return directoryPath;
        }
    }

    /// <summary>
    /// Without safe writes, the name looks like "IMG_1.metadata.&lt;32 hex digits&gt;.jpg". The
    /// GUID keeps concurrent saves distinct, and the kept extension drives encoder selection.
    /// </summary>
    private static string BuildMetadataTempPath(string filePath, string tempDirectoryPath, bool safeWrites)
    {
        if (!safeWrites)
        {
            return Path.Combine(
                tempDirectoryPath,
                $"{Path.GetFileNameWithoutExtension(filePath)}.metadata.{Guid.NewGuid():N}{Path.GetExtension(filePath)}");
        }

        return SafeWriteScratch.CreateWritePath(filePath);
    }

    /// <summary>
    /// Uses the same scheme as BuildMetadataTempPath with a "metadata-backup" infix, so the temp
    /// file and backup of one save never collide.
    /// </summary>
    private static string BuildMetadataBackupPath(string filePath, string tempDirectoryPath, bool safeWrites)
    {
        if (!safeWrites)
        {
            return Path.Combine(
                tempDirectoryPath,
                $"{Path.GetFileNameWithoutExtension(filePath)}.metadata-backup.{Guid.NewGuid():N}{Path.GetExtension(filePath)}");
        }

        return SafeWriteScratch.CreateBackupPath(filePath);
    }

    /// <summary>
    /// Retries File.Replace while it fails with IOException or UnauthorizedAccessException, such as
    /// a sharing violation. The waits between the eight attempts are 80, 160, 320, 640, 1000, 1000
    /// and 1000 ms, about 4.2 s in all. Any other exception, or a failure of the eighth attempt,
    /// propagates at once.
    /// </summary>
    private static void ReplaceFileWithRetries(string tempPath, string destinationPath, string backupPath)
    {
        const int maxAttempts = 8;
        var delayMs = 80;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                File.Replace(tempPath, destinationPath, backupPath, ignoreMetadataErrors: true);
                return;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransientFileReplaceFailure(ex))
            {
                // Thread.Sleep blocks the calling thread even though this method's callers are
                // async.
                Thread.Sleep(delayMs);
                delayMs = Math.Min(delayMs * 2, 1000);
            }
        }

        File.Replace(tempPath, destinationPath, backupPath, ignoreMetadataErrors: true);
    }

    private static bool IsTransientFileReplaceFailure(Exception ex)
    {
        return ex is IOException || ex is UnauthorizedAccessException;
    }

    /// <summary>
    /// Rebuilds a JPEG, replacing its EXIF and XMP APP1 segments, and its parseable Photoshop APP13
    /// segments when rewriteIptc is set, with freshly built ones. Every other segment and the scan
    /// data are kept as they were.
    /// </summary>
    private static byte[] RewriteJpegMetadataProfiles(
        byte[] jpegBytes,
        byte[]? iptcData,
        XmpProfile? xmpProfile,
        ExifProfile? exifProfile,
        bool rewriteIptc = true)
    {
        // The input must start with the SOI marker and hold at least two more bytes; anything else
        // is rejected before parsing.
        if (jpegBytes.Length < 4 || jpegBytes[0] != JpegMarkerPrefix || jpegBytes[1] != JpegMarkerSoi)
        {
            throw new InvalidOperationException("The file is not a valid JPEG stream.");
        }

        var (segments, trailingScanData) = ParseJpegSegments(jpegBytes);
        var rewrittenSegments = new List<JpegSegment>(segments.Count);
        // The image's own Photoshop resources, gathered in document order.
        var photoshopResources = new List<PhotoshopResourceBlock>();
        var photoshopIndex = -1;
        var xmpIndex = -1;
        var exifIndex = -1;

        foreach (var segment in segments)
        {
            // Every existing XMP segment is dropped here and regenerated from xmpProfile below.
            // The recorded indexes count positions among the kept segments in rewrittenSegments.
            if (segment.Marker == JpegMarkerApp1 && IsXmpApp1Segment(segment.Payload))
            {
                // The first XMP APP1 segment marks the position every XMP segment goes out from.
                if (xmpIndex < 0)
                {
                    xmpIndex = rewrittenSegments.Count;
                }

                continue;
            }

            if (segment.Marker == JpegMarkerApp1 && IsExifApp1Segment(segment.Payload))
            {
                // The first APP1 EXIF segment marks the position every EXIF segment goes out from, so the block is never pushed further back.
                if (exifIndex < 0)
                {
                    exifIndex = rewrittenSegments.Count;
                }

                continue;
            }

            // With rewriteIptc false, APP13 segments fall through and are kept as they are, and no
            // new APP13 is built. APP13 payloads that do not parse as Photoshop resources are also
            // kept.
            if (rewriteIptc && segment.Marker == JpegMarkerApp13 && JpegWrittenSegments.TryParseResources(segment.Payload, out var resources))
            {
                // Resources from every parseable APP13 are merged, so several segments are written
                // back as one rebuilt run that starts at the first one's position.
                if (photoshopIndex < 0)
                {
                    photoshopIndex = rewrittenSegments.Count;
                }

                photoshopResources.AddRange(resources);
                continue;
            }

            rewrittenSegments.Add(segment);
        }

        // A block with no earlier position goes before the first segment that is neither APPn nor
        // COM. Kept segments APP0, DQT, SOF0 with no metadata give index 1, so the output starts
        // SOI, APP0, EXIF, XMP, APP13, DQT.
        if (photoshopIndex < 0)
        {
            photoshopIndex = GetDefaultPhotoshopApp13InsertionIndex(rewrittenSegments);
        }

        if (xmpIndex < 0)
        {
            xmpIndex = GetDefaultPhotoshopApp13InsertionIndex(rewrittenSegments);
        }

        if (exifIndex < 0)
        {
            exifIndex = GetDefaultPhotoshopApp13InsertionIndex(rewrittenSegments);
        }

        // IPTC is placed first among the resources. A null iptcData drops the IPTC resource but
        // keeps the other resources.
        var app13Segments = rewriteIptc
            ? BuildPhotoshopApp13Segments(ReplaceIptcPhotoshopResource(photoshopResources, iptcData, leadingIptc: true))
            : [];
        var xmpSegments = BuildXmpApp1Segments(xmpProfile);
        var exifSegments = BuildExifApp1Segments(exifProfile);

        using var rewrittenJpeg = new MemoryStream(jpegBytes.Length + 4096);
        rewrittenJpeg.WriteByte(JpegMarkerPrefix);
        rewrittenJpeg.WriteByte(JpegMarkerSoi);

        // When several blocks share an index, they are written in the order EXIF, XMP, APP13, all
        // before the kept segment at that index.
        for (var i = 0; i < rewrittenSegments.Count; i++)
        {
            if (i == exifIndex)
            {
                WriteJpegSegments(rewrittenJpeg, exifSegments);
            }

            if (i == xmpIndex)
            {
                WriteJpegSegments(rewrittenJpeg, xmpSegments);
            }

            if (i == photoshopIndex)
            {
                WriteJpegSegments(rewrittenJpeg, app13Segments);
            }

            WriteJpegSegment(rewrittenJpeg, rewrittenSegments[i]);
        }

        // An index equal to the kept-segment count, which happens when every kept segment is APPn
        // or COM or none are kept, places the block after them, just before the scan data.
        if (exifIndex >= rewrittenSegments.Count)
        {
            WriteJpegSegments(rewrittenJpeg, exifSegments);
        }

        if (xmpIndex >= rewrittenSegments.Count)
        {
            WriteJpegSegments(rewrittenJpeg, xmpSegments);
        }

        if (photoshopIndex >= rewrittenSegments.Count)
        {
            WriteJpegSegments(rewrittenJpeg, app13Segments);
        }

        // trailingScanData starts at the SOS or EOI marker and runs to the end of the input, so
        // everything after the headers is copied unchanged.
        rewrittenJpeg.Write(trailingScanData, 0, trailingScanData.Length);
        return rewrittenJpeg.ToArray();
    }

    /// <summary>
    /// The length field counts its own two bytes plus the payload, so a 14-byte payload is written
    /// as the prefix, the marker, 00 and 10. The payload must not exceed 65533 bytes for the ushort
    /// to hold that sum.
    /// </summary>
    private static void WriteJpegSegment(Stream output, JpegSegment segment)
    {
        Span<byte> head = [JpegMarkerPrefix, segment.Marker, 0, 0];
        BinaryPrimitives.WriteUInt16BigEndian(head[2..], (ushort)(segment.Payload.Length + 2));
        output.Write(head);
        output.Write(segment.Payload);
    }

    /// <summary>
    /// Splits the header part of a JPEG into marker segments, starting after the two SOI bytes and
    /// stopping at the first SOS or EOI.
    /// </summary>
    private static (List<JpegSegment> Segments, byte[] TrailingScanData) ParseJpegSegments(byte[] jpegBytes)
    {
        var segments = new List<JpegSegment>();
        var index = 2;

        while (index < jpegBytes.Length)
        {
            var markerStart = index;
            if (jpegBytes[index] != JpegMarkerPrefix)
            {
                throw new InvalidOperationException("Invalid JPEG marker layout.");
            }

            // Repeated prefix bytes before a marker are skipped. markerStart still points at the
            // first of them, so at SOS or EOI they stay in the trailing data.
            while (index < jpegBytes.Length && jpegBytes[index] == JpegMarkerPrefix)
            {
                index++;
            }

            if (index >= jpegBytes.Length)
            {
                throw new InvalidOperationException("Unexpected end of JPEG stream while reading marker.");
            }

            var marker = jpegBytes[index++];
            if (marker == JpegMarkerSos || marker == JpegMarkerEoi)
            {
                return (segments, jpegBytes[markerStart..]);
            }

            // Two length bytes must follow the marker.
            if (index + 1 >= jpegBytes.Length)
            {
                throw new InvalidOperationException("Unexpected end of JPEG stream while reading segment length.");
            }

            // The big-endian length includes its own two bytes, and a value below 2 or one running
            // past the end is rejected. For example, bytes 00 10 give length 16, a 14-byte payload
            // at index+2 and the next marker at index+16.
            var segmentLength = BinaryPrimitives.ReadUInt16BigEndian(jpegBytes.AsSpan(index, 2));
            if (segmentLength < 2 || index + segmentLength > jpegBytes.Length)
            {
                throw new InvalidOperationException("JPEG segment length is invalid.");
            }

            var payloadLength = segmentLength - 2;
            // Each payload is copied out so that segments do not alias the input array.
            var payload = jpegBytes.AsSpan(index + 2, payloadLength).ToArray();
            segments.Add(new JpegSegment(marker, payload));
            index += segmentLength;
        }

        // Running out of bytes without reaching SOS or EOI means no scan data was found.
        throw new InvalidOperationException("JPEG stream does not contain image scan data.");
    }

    /// <summary>
    /// Despite its name, this also places EXIF and XMP. It returns the position of the first
    /// segment that is neither APPn nor COM, or the count when every segment is one of those.
    /// </summary>
    private static int GetDefaultPhotoshopApp13InsertionIndex(IReadOnlyList<JpegSegment> segments)
    {
        for (var i = 0; i < segments.Count; i++)
        {
            if (!IsApplicationOrCommentMarker(segments[i].Marker))
            {
                return i;
            }
        }

        return segments.Count;
    }

    private static bool IsApplicationOrCommentMarker(byte marker)
    {
        // In the JPEG standard, 0xE0 to 0xEF are APP0 to APP15 and 0xFE is COM.
        return marker is (>= 0xE0 and <= 0xEF) or 0xFE;
    }

    /// <summary>
    /// The image's Photoshop resources with their IPTC block replaced by the edited one: placed first when <paramref name="leadingIptc"/>
    /// is set, otherwise where the image kept its own block, or after every other resource when it had none. The image's own block name is kept.
    /// </summary>
    private static List<PhotoshopResourceBlock> ReplaceIptcPhotoshopResource(
        IReadOnlyList<PhotoshopResourceBlock> resources,
        byte[]? iptcData,
        bool leadingIptc = false)
    {
        // Every IPTC resource in the input is dropped, and at most one new IPTC resource is
        // inserted.
        var rewritten = new List<PhotoshopResourceBlock>(resources.Count + 1);
        // A value of -1 means no slot has been chosen yet. With leadingIptc set, the slot is fixed
        // at 0 and the loop cannot move it.
        var iptcIndex = leadingIptc ? 0 : -1;
        var iptcNameBytes = EmptyPhotoshopResourceName;

        foreach (var resource in resources)
        {
            if (resource.ResourceId != PhotoshopIptcResourceId)
            {
                rewritten.Add(resource);
                continue;
            }

            // Keep the image's own block name.
            if (iptcNameBytes.Length == 0 && resource.NameBytes.Length != 0)
            {
                // The first non-empty name among the image's IPTC blocks is the one kept.
                iptcNameBytes = resource.NameBytes;
            }

            if (iptcIndex < 0)
            {
                iptcIndex = rewritten.Count;
            }
        }

        // A null iptcData removes IPTC from the resources entirely.
        if (iptcData != null)
        {
            // Photoshop resource data is padded to an even length, so an odd-length payload is
            // flagged to carry one pad byte.
            rewritten.Insert(
                iptcIndex < 0 ? rewritten.Count : iptcIndex,
                new PhotoshopResourceBlock(PhotoshopIptcResourceId, iptcNameBytes, iptcData, HasDataPadding: (iptcData.Length & 1) != 0));
        }

        return rewritten;
    }

    /// <summary>
    /// Serializes the edited payload and splices it over the stored IPTC block <paramref name="before"/>, field by field, keeping
    /// the <paramref name="edited"/> fields from the payload. Returns null when the splice leaves nothing.
    /// </summary>
    private static byte[]? SerializeIptcKeeping(IptcProfile? iptcProfile, byte[]? before, IReadOnlySet<byte> edited, string format)
    {
        var after = GetSerializedIptcData(iptcProfile);
        if (before == null)
        {
            return after;
        }

        // When the profile serializes to nothing, for example after every field is cleared, Splice
        // runs against an empty payload. An empty splice result becomes null.
        var spliced = IimRecord.Splice(before, after ?? [], edited, format);
        return spliced.Length != 0 ? spliced : null;
    }

    /// <summary>
    /// Returns null for a missing or empty profile, and for one that normalization empties, so null
    /// always means there is no IPTC block to write.
    /// </summary>
    private static byte[]? GetSerializedIptcData(IptcProfile? iptcProfile)
    {
        if (iptcProfile == null || !iptcProfile.Values.Any())
        {
            return null;
        }

        // Normalization is applied to the result of DeepClone rather than to iptcProfile itself.
        var serializable = iptcProfile.DeepClone();
        NormalizeIptcProfileForSerialization(serializable);
        if (!serializable.Values.Any())
        {
            return null;
        }

        // SetEncoding is called before UpdateData, so the regenerated Data reflects that encoding.
        serializable.SetEncoding(System.Text.Encoding.UTF8);
        serializable.UpdateData();
        var iptcData = serializable.Data;
        // The bytes are copied into a new array, and an empty result becomes null.
        return iptcData.Length == 0 ? null : iptcData.ToArray();
    }
}
