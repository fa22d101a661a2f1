/*
 * Gives the application one view of several archive formats. FormatOf maps a file name to a format
 * tag, and Walk turns each format's entries into a common Entry plus a deferred opener for its
 * data. List turns those entries into display rows and ExtractAll writes them to disk. Create
 * writes ZIP, JAR, UUPG, TAR, TAR.GZ and ISO from the flattened list produced by Sources, and
 * hands UPG to an external 7-Zip process. Protected ZIPs carry the access metadata as JSON in the
 * archive comment beside an unencrypted HTML page; CreateEmailProtectedAsync registers a random
 * secret before writing the ZIP encrypted with it.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DiscUtils.Iso9660;
using ICSharpCode.SharpZipLib.Zip;
using SharpCompress.Archives;
using SharpCompress.Readers;
using ZipFile = ICSharpCode.SharpZipLib.Zip.ZipFile;

namespace UpgradeRAR;

/// <summary>
/// Lists, extracts and creates archives. ZIP containers use SharpZipLib, RAR and UPG (7z) are read
/// with SharpCompress, TAR with System.Formats.Tar, ISO with DiscUtils; UPG is written by 7-Zip.
/// </summary>
internal static class ArchiveService
{
    public const string AccessPageName = "00-REQUEST-ACCESS.html";
    public const string OpenFilter =
        "Archives|*.zip;*.jar;*.u-upg;*.urar;*.rar;*.tar;*.tar.gz;*.tgz;*.iso;*.upg|All files|*.*";
    /// <summary>
    /// Compact JSON keeps the ZIP comment short.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJson = new() { WriteIndented = false };

    /// <summary>
    /// Packed is the stored size where a format reports one; Modified is null when no time is
    /// known.
    /// </summary>
    private sealed record Entry(string Path, bool IsDirectory, long Size, long Packed, DateTime? Modified);

    public static string FormatOf(string path)
    {
        var name = path.ToLowerInvariant();
        // The double extension is checked first because Path.GetExtension of "x.tar.gz" yields
        // only ".gz". Every other name that is not listed below throws, and so does every public
        // method that calls this.
        if (name.EndsWith(".tar.gz") || name.EndsWith(".tgz")) return "TAR.GZ";
        return Path.GetExtension(name) switch
        {
            ".zip" or ".jar" or ".u-upg" or ".urar" => "ZIP",
            ".rar" => "RAR",
            ".tar" => "TAR",
            ".iso" => "ISO",
            ".upg" => "UPG",
            _ => throw new NotSupportedException("This archive type is not supported: " + Path.GetFileName(path))
        };
    }

    public static List<ArchiveItem> List(string path)
    {
        var items = new List<ArchiveItem>();
        // No password is needed here, because listing reads only entry headers and never calls the
        // opener.
        Walk(path, null, (entry, _) => items.Add(ToItem(entry)));
        return items;
    }

    public static void ExtractAll(string path, string destination, string? password = null)
    {
        Directory.CreateDirectory(destination);
        Walk(path, password, (entry, open) =>
        {
            // Leading slashes are trimmed because Path.Combine returns a rooted second argument
            // unchanged, which would ignore destination.
            var target = Path.Combine(destination, entry.Path.Replace('\\', '/').TrimStart('/'));
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(target);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var input = open())
            using (var output = File.Create(target))
                input.CopyTo(output);
            // The time is set after the using block has closed the file, so the copy cannot
            // overwrite it.
            if (entry.Modified is { } modified) File.SetLastWriteTime(target, modified);
        });
    }

    /// <summary>
    /// True for a ZIP container with at least one encrypted entry.
    /// </summary>
    public static bool IsEncrypted(string path)
    {
        if (FormatOf(path) != "ZIP") return false;
        using var zip = new ZipFile(path);
        // ZipFile enumerates non-generically, hence the Cast.
        return zip.Cast<ZipEntry>().Any(entry => entry.IsCrypted);
    }

    /// <summary>
    /// The access metadata kept as JSON in the ZIP comment, or null when there is none.
    /// </summary>
    public static ArchiveAccessMetadata? ReadAccessMetadata(string path)
    {
        if (FormatOf(path) != "ZIP") return null;
        using var zip = new ZipFile(path);
        // An empty comment or non-JSON text throws JsonException and yields null.
        try { return JsonSerializer.Deserialize<ArchiveAccessMetadata>(zip.ZipFileComment); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// visit receives a function that opens the entry's data. It must be called inside visit,
    /// because the archive is disposed when Walk returns and a TarReader entry stream is valid only
    /// until the next entry is read.
    /// </summary>
    private static void Walk(string path, string? password, Action<Entry, Func<Stream>> visit)
    {
        var format = FormatOf(path);
        switch (format)
        {
            case "ZIP":
                using (var zip = new ZipFile(path) { Password = password })
                {
                    foreach (ZipEntry entry in zip)
                        visit(new Entry(entry.Name, entry.IsDirectory, entry.Size, entry.CompressedSize, entry.DateTime),
                            () => OpenZipEntry(zip, entry));
                }
                break;
            case "TAR":
            case "TAR.GZ":
                using (var file = File.OpenRead(path))
                using (var data = format == "TAR" ? (Stream)file : new GZipStream(file, CompressionMode.Decompress))
                using (var tar = new TarReader(data))
                {
                    while (tar.GetNextEntry() is { } entry)
                    {
                        // Links, devices and other special TAR entries are skipped, so they are
                        // neither listed nor extracted.
                        if (entry.EntryType is not (TarEntryType.Directory or TarEntryType.RegularFile or TarEntryType.V7RegularFile))
                            continue;
                        // TAR compresses as a whole, if at all, so the packed size equals the
                        // length. Entries without data open as an empty stream.
                        visit(new Entry(entry.Name, entry.EntryType == TarEntryType.Directory, entry.Length, entry.Length,
                            entry.ModificationTime.LocalDateTime), () => entry.DataStream ?? Stream.Null);
                    }
                }
                break;
            case "ISO":
                using (var file = File.OpenRead(path))
                using (var iso = new CDReader(file, true))
                {
                    // Directories are visited before files, so extraction creates folders first.
                    foreach (var directory in iso.GetDirectories("", "*", SearchOption.AllDirectories))
                        visit(new Entry(directory, true, 0, 0, iso.GetLastWriteTime(directory)), () => Stream.Null);
                    foreach (var name in iso.GetFiles("", "*.*", SearchOption.AllDirectories))
                    {
                        var length = iso.GetFileLength(name);
                        // ISO 9660 names end in ";version". Only the display name drops it;
                        // OpenFile still needs the full name.
                        visit(new Entry(name.Split(';')[0], false, length, length, iso.GetLastWriteTime(name)),
                            () => iso.OpenFile(name, FileMode.Open));
                    }
                }
                break;
            default:
                // ArchiveFactory detects the format from content, which covers RAR and UPG, which
                // is 7z.
                using (var archive = ArchiveFactory.Open(path, new ReaderOptions { Password = password }))
                {
                    foreach (var entry in archive.Entries)
                        visit(new Entry(entry.Key ?? "", entry.IsDirectory, entry.Size, entry.CompressedSize, entry.LastModifiedTime),
                            entry.OpenEntryStream);
                }
                break;
        }
    }

    private static Stream OpenZipEntry(ZipFile zip, ZipEntry entry)
    {
        try
        {
            // SharpZipLib checks a ZipCrypto password on open and an AES password through its
            // verifier, so a wrong password fails here.
            return zip.GetInputStream(entry);
        }
        catch (ZipException ex) when (entry.IsCrypted)
        {
            throw new InvalidDataException("The archive password is not correct.", ex);
        }
    }

    /// <summary>
    /// Creates an archive of the given files and whole folders. A password applies to ZIP and JAR;
    /// metadata puts the access JSON in the ZIP comment and a plain access page beside the payload.
    /// </summary>
    public static void Create(IReadOnlyList<string> sources, string outputPath, string format, string? password = null,
        ArchiveEncryptionMode encryption = ArchiveEncryptionMode.Aes256, ArchiveAccessMetadata? metadata = null)
    {
        // Sources is lazy and reads the disk each time it is enumerated, so it is materialized
        // once here.
        var entries = Sources(sources).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // An existing file is removed first; 7-Zip's "a" command would otherwise add to the old
        // archive.
        if (File.Exists(outputPath)) File.Delete(outputPath);
        switch (format)
        {
            case "ZIP":
            case "JAR":
            case "UUPG":
                using (var zip = new ZipOutputStream(File.Create(outputPath)))
                {
                    // Level 9 is the strongest Deflate setting.
                    zip.SetLevel(9);
                    if (metadata is not null)
                    {
                        zip.SetComment(JsonSerializer.Serialize(metadata, MetadataJson));
                        // The access page is written before Password is set, so it stays readable
                        // without the password.
                        zip.PutNextEntry(new ZipEntry(AccessPageName) { DateTime = DateTime.Now });
                        var page = Encoding.UTF8.GetBytes(AccessPage(metadata, Path.GetFileName(outputPath)));
                        zip.Write(page, 0, page.Length);
                    }
                    // An empty password means the entries are stored unencrypted.
                    zip.Password = string.IsNullOrEmpty(password) ? null : password;
                    foreach (var (file, name) in entries)
                    {
                        // A null file marks a folder, which becomes a directory entry through its
                        // trailing '/'.
                        var entry = new ZipEntry(file is null ? name + "/" : name)
                        {
                            DateTime = file is null ? DateTime.Now : File.GetLastWriteTime(file),
                            AESKeySize = zip.Password is not null && encryption == ArchiveEncryptionMode.Aes256 ? 256 : 0
                        };
                        zip.PutNextEntry(entry);
                        if (file is null) continue;
                        using var input = File.OpenRead(file);
                        input.CopyTo(zip);
                    }
                }
                break;
            case "TAR":
            case "TAR.GZ":
                using (var file = File.Create(outputPath))
                using (var data = format == "TAR" ? (Stream)file : new GZipStream(file, CompressionLevel.SmallestSize))
                using (var tar = new TarWriter(data, TarEntryFormat.Pax))
                {
                    foreach (var (source, name) in entries)
                    {
                        // Folders are written as explicit entries, so empty folders survive in the
                        // TAR.
                        if (source is null) tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, name + "/"));
                        else tar.WriteEntry(source, name);
                    }
                }
                break;
            case "ISO":
                var builder = new CDBuilder
                {
                    UseJoliet = true,
                    VolumeIdentifier = new string(Path.GetFileNameWithoutExtension(outputPath).ToUpperInvariant()
                        .Where(char.IsAsciiLetterOrDigit).Take(32).ToArray())
                };
                foreach (var (file, name) in entries)
                {
                    if (file is null) builder.AddDirectory(name);
                    else builder.AddFile(name, file);
                }
                builder.Build(outputPath);
                break;
            case "UPG":
                // The original sources are passed so that 7-Zip walks folders itself, and password
                // and metadata play no part. "--" ends the switches, so a path starting with '-'
                // is read as a file.
                RunSevenZip(["a", "-t7z", "-m0=LZMA2", "-md=64m", "-mfb=273", "-ms=on", "-mhc=on", "-mqs=on", "--",
                    Path.GetFullPath(outputPath), .. sources.Select(Path.GetFullPath)]);
                break;
            default:
                throw new NotSupportedException("This archive format is not supported: " + format);
        }
    }

    /// <summary>
    /// 8 random bytes give 16 hex characters after "UPG-". Every mode other than WindowsZipCrypto
    /// is recorded as AES-256.
    /// </summary>
    public static ArchiveAccessMetadata NewMetadata(string accessMode, ArchiveEncryptionMode encryption, string? ownerEmail) => new()
    {
        ArchiveId = "UPG-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
        AccessMode = accessMode,
        EncryptionMethod = encryption == ArchiveEncryptionMode.WindowsZipCrypto ? "ZipCrypto" : "AES-256",
        OwnerEmail = ownerEmail,
        CreatedUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Registers a random unlock secret with the access service for the verified owner, then writes
    /// the ZIP encrypted with that secret. The owner's approval releases the secret to a requester.
    /// </summary>
    public static async Task CreateEmailProtectedAsync(IReadOnlyList<string> sources, string outputPath,
        ArchiveEncryptionMode encryption, string ownerEmail, string apiBase, string deviceId, string deviceToken,
        CancellationToken cancellationToken)
    {
        var metadata = NewMetadata("approval", encryption, ownerEmail);
        metadata.AccessApiBase = apiBase;
        // 24 bytes encode to 32 Base64 characters with no '=' padding. Swapping '+' and '/' for
        // '-' and '_' keeps the secret URL-safe.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        // Registration comes first, so the archive can embed the returned request URL. If it
        // throws, no file is written.
        var registration = await new AccessClient(apiBase).RegisterArchiveAsync(metadata.ArchiveId,
            Path.GetFileName(outputPath), secret, deviceId, deviceToken, cancellationToken);
        metadata.AccessRequestUrl = registration.AccessRequestUrl;
        // The token only stops the task from starting; once Create runs it is not observed.
        await Task.Run(() => Create(sources, outputPath, "ZIP", secret, encryption, metadata), cancellationToken);
    }

    /// <summary>
    /// One source gives its folder name or file name without extension; several give
    /// "selected-items", as CreateArchiveDialog names them.
    /// </summary>
    public static string DefaultArchiveName(IReadOnlyList<string> sources) => sources.Count != 1
        ? "selected-items"
        : Directory.Exists(sources[0]) ? new DirectoryInfo(sources[0]).Name : Path.GetFileNameWithoutExtension(sources[0]);

    /// <summary>
    /// Each file yields its path and bare name. Each folder yields itself, then every subfolder
    /// with a null path, then every file, all named relative to the folder's parent so that the
    /// folder's name stays on top. For example, a source folder C:\Data\Docs gives "Docs", "Docs/a"
    /// and "Docs/a/b.txt". A path that is neither file nor folder reaches the enumeration, which
    /// throws.
    /// </summary>
    private static IEnumerable<(string? File, string Name)> Sources(IEnumerable<string> sources)
    {
        foreach (var source in sources.Select(Path.GetFullPath))
        {
            if (File.Exists(source))
            {
                yield return (source, Path.GetFileName(source));
                continue;
            }
            // The trailing separator is trimmed so that "C:\Data\Docs\" still has C:\Data as its
            // parent; without a parent, the source itself is the root.
            var root = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar)) ?? source;
            yield return (null, Path.GetRelativePath(root, source).Replace('\\', '/'));
            foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
                yield return (null, Path.GetRelativePath(root, directory).Replace('\\', '/'));
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                yield return (file, Path.GetRelativePath(root, file).Replace('\\', '/'));
        }
    }

    private static string AccessPage(ArchiveAccessMetadata metadata, string archiveName)
    {
        // A registered request URL gives a link to request access; without one, the page falls
        // back to mailing the owner. Every value is HTML-encoded.
        var route = metadata.AccessRequestUrl is { } url
            ? $"<p><a href=\"{WebUtility.HtmlEncode(url)}\">Request access</a> with your verified email. The owner approves or denies the request.</p>"
            : $"<p>Ask the owner at <a href=\"mailto:{WebUtility.HtmlEncode(metadata.OwnerEmail)}\">{WebUtility.HtmlEncode(metadata.OwnerEmail)}</a> for the password, quoting the archive ID.</p>";
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Request access</title></head><body>" +
               $"<h1>{WebUtility.HtmlEncode(archiveName)} is protected</h1>" +
               $"<p>Archive ID: {WebUtility.HtmlEncode(metadata.ArchiveId)}<br>Owner: {WebUtility.HtmlEncode(metadata.OwnerEmail ?? "not provided")}</p>" +
               route + "<p>The password is never stored in the archive or in email.</p></body></html>";
    }

    private static void RunSevenZip(IEnumerable<string> arguments)
    {
        // A non-empty UPGRADERAR_SEVEN_ZIP variable overrides the 7z.exe beside the application.
        var sevenZip = Environment.GetEnvironmentVariable("UPGRADERAR_SEVEN_ZIP") is { Length: > 0 } configured
            ? configured
            : Path.Combine(AppContext.BaseDirectory, "7z.exe");
        var start = new ProcessStartInfo(sevenZip) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("7-Zip could not be started.");
        // Standard output is read asynchronously while standard error is drained, so neither pipe
        // can fill up and block 7-Zip.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException("7-Zip failed: " + (error.Trim().Length > 0 ? error.Trim() : output.Result.Trim()));
    }

    private static ArchiveItem ToItem(Entry entry)
    {
        // Names are normalized to '/' and outer slashes are trimmed. For "docs\a.txt", FullName is
        // "docs/a.txt", Name is "a.txt" and Type is "TXT file". A name without '/' makes
        // LastIndexOf return -1, so the whole name is used.
        var fullName = entry.Path.Replace('\\', '/').Trim('/');
        var name = fullName[(fullName.LastIndexOf('/') + 1)..];
        var extension = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        return new ArchiveItem
        {
            Name = name,
            FullName = fullName,
            Type = entry.IsDirectory ? "Folder" : extension.Length > 0 ? extension + " file" : "File",
            Size = entry.IsDirectory ? "" : FormatSize(entry.Size),
            Packed = entry.IsDirectory ? "" : FormatSize(entry.Packed),
            Modified = entry.Modified?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "",
            IsDirectory = entry.IsDirectory,
            RawSize = entry.Size
        };
    }

    /// <summary>
    /// 512 gives "512 B", 1536 gives "1.5 KB" and 5242880 gives "5.0 MB"; every larger size stays
    /// in MB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024
        ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
        : bytes < 1024 * 1024
            ? (bytes / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " KB"
            : (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}
