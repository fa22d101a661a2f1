/*
 * Checks that a file picked for emailing is an encrypted ZIP container small enough to attach.
 * Validate runs its checks in a fixed order: existence, extension, size, then archive contents. It
 * returns the full path, file name and length in a record, and every failure surfaces as an
 * exception.
 */
using System;
using System.Globalization;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace UpgradeRAR;

internal sealed record EncryptedAttachmentInfo(string FullPath, string FileName, long Length);

internal static class MailAttachmentGuard
{
    /// <summary>
    /// 18 × 1024 × 1024 = 18,874,368 bytes; a file of exactly this size passes because the check
    /// below is strictly greater.
    /// </summary>
    public const long MaximumAttachmentBytes = 18L * 1024L * 1024L;
    /// <summary>
    /// This entry is neither counted as payload nor required to be encrypted, matched
    /// case-insensitively.
    /// </summary>
    private const string AccessInstructionEntry = "00-REQUEST-ACCESS.html";

    public static EncryptedAttachmentInfo Validate(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("Choose an existing encrypted archive.");

        string fullPath = Path.GetFullPath(path);
        // Only the name is checked here; the contents are verified by opening the file as a ZIP
        // below.
        if (!fullPath.EndsWith(".u-upg", StringComparison.OrdinalIgnoreCase) &&
            !fullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
            !fullPath.EndsWith(".urar", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Only encrypted .zip, .u-upg and legacy .urar containers can be emailed.");
        }

        var info = new FileInfo(fullPath);
        if (info.Length > MaximumAttachmentBytes)
        {
            throw new InvalidDataException(
                $"The encrypted archive is {FormatMegabytes(info.Length)} MB. Direct email is limited to {FormatMegabytes(MaximumAttachmentBytes)} MB to stay within provider message limits.");
        }

        try
        {
            using var zip = new ZipFile(fullPath);
            int payloadEntries = 0;
            foreach (ZipEntry entry in zip)
            {
                if (entry.IsDirectory || string.IsNullOrWhiteSpace(entry.Name))
                    continue;

                string name = entry.Name.Replace('\\', '/');
                if (string.Equals(name, AccessInstructionEntry, StringComparison.OrdinalIgnoreCase))
                    continue;

                payloadEntries++;
                if (!entry.IsCrypted)
                    throw new InvalidDataException("The archive was blocked because payload entry '" + name + "' is not encrypted.");
            }

            // An archive holding only directories or only the access page is rejected.
            if (payloadEntries == 0)
                throw new InvalidDataException("The archive does not contain an encrypted payload file.");
        }
        catch (InvalidDataException)
        {
            // Rethrowing keeps the specific messages above instead of wrapping them as an
            // unreadable container.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("The selected file is not a readable encrypted ZIP container.", ex);
        }

        return new EncryptedAttachmentInfo(fullPath, info.Name, info.Length);
    }

    /// <summary>
    /// 20,971,520 bytes gives "20.0"; invariant culture keeps a dot as separator.
    /// </summary>
    private static string FormatMegabytes(long bytes) => (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture);
}

internal sealed record EncryptedArchiveMessage(string Recipient, string Subject, string Body, string AttachmentPath);
