/*
 * Tests ArchiveService creation, listing and extraction across formats, ZIP password encryption,
 * owner-email access metadata, and the refusals of MailAttachmentGuard. Each test instance builds
 * a small tree under project/ in its own temporary folder: a text file, a 70,000-byte binary and
 * an empty directory. Dispose deletes that folder. RAR reading is checked against a one-file RAR 4
 * archive assembled byte by byte by WriteStoredRar and WriteBlock, with SharpZipLib's Crc32
 * supplying the checksums.
 */
using System.Text;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace UpgradeRAR.Tests;

public sealed class ArchiveTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("urar-archive-").FullName;
    private readonly string _tree;
    /// <summary>
    /// Byte i is i*7 mod 251, so byte 40 is 280 mod 251 = 29; the length is more than a 16-bit size
    /// field can hold.
    /// </summary>
    private readonly byte[] _payload = Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7 % 251)).ToArray();

    public ArchiveTests()
    {
        // An existing non-empty value is kept; only an unset or empty variable is set to 7zz.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UPGRADERAR_SEVEN_ZIP")))
            Environment.SetEnvironmentVariable("UPGRADERAR_SEVEN_ZIP", "7zz");
        _tree = Directory.CreateDirectory(Path.Combine(_folder, "project")).FullName;
        // Creating docs/empty also creates docs, which data.bin is then written into.
        Directory.CreateDirectory(Path.Combine(_tree, "docs", "empty"));
        File.WriteAllText(Path.Combine(_tree, "readme.txt"), "secret plans");
        File.WriteAllBytes(Path.Combine(_tree, "docs", "data.bin"), _payload);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The .u-upg and .urar files are created with the ZIP format, so the file extension does not
    /// choose the writer.
    /// </summary>
    [Theory]
    [InlineData("ZIP", "project.zip")]
    [InlineData("JAR", "project.jar")]
    [InlineData("ZIP", "project.u-upg")]
    [InlineData("ZIP", "project.urar")]
    [InlineData("TAR", "project.tar")]
    [InlineData("TAR.GZ", "project.tar.gz")]
    [InlineData("ISO", "project.iso")]
    [InlineData("UPG", "project.upg")]
    public void EachFormatIsCreatedListedAndExtracted(string format, string fileName)
    {
        var archive = Path.Combine(_folder, fileName);
        ArchiveService.Create([_tree], archive, format);

        var items = ArchiveService.List(archive);
        // Entry names are relative to the added folder's parent and use forward slashes, so the
        // tree appears under project/.
        var data = Assert.Single(items, item => item.FullName == "project/docs/data.bin");
        Assert.Equal(_payload.Length, data.RawSize);
        // The empty directory must be listed as a directory entry and must come back on
        // extraction.
        Assert.Contains(items, item => item.IsDirectory && item.FullName == "project/docs/empty");

        var output = Path.Combine(_folder, "out");
        ArchiveService.ExtractAll(archive, output);
        Assert.Equal(_payload, File.ReadAllBytes(Path.Combine(output, "project", "docs", "data.bin")));
        Assert.Equal("secret plans", File.ReadAllText(Path.Combine(output, "project", "readme.txt")));
        Assert.True(Directory.Exists(Path.Combine(output, "project", "docs", "empty")));
    }

    [Fact]
    public void ARarArchiveIsListedAndExtracted()
    {
        var archive = Path.Combine(_folder, "stored.rar");
        // RAR is only read here; the archive comes from WriteStoredRar rather than from
        // ArchiveService.
        WriteStoredRar(archive, "docs/data.bin", _payload);

        // The backslash written into the RAR name is listed as a forward slash.
        Assert.Equal("docs/data.bin", Assert.Single(ArchiveService.List(archive)).FullName);
        ArchiveService.ExtractAll(archive, Path.Combine(_folder, "out"));
        Assert.Equal(_payload, File.ReadAllBytes(Path.Combine(_folder, "out", "docs", "data.bin")));
    }

    [Theory]
    [InlineData(true, 256)]
    [InlineData(false, 0)]
    public void APasswordZipIsEncryptedAndOpensOnlyWithItsPassword(bool aes, int aesKeySize)
    {
        // AES entries report a 256-bit key size and ZipCrypto entries report 0.
        var mode = aes ? ArchiveEncryptionMode.Aes256 : ArchiveEncryptionMode.WindowsZipCrypto;
        var archive = Path.Combine(_folder, "locked.zip");
        ArchiveService.Create([_tree], archive, "ZIP", "correct horse battery", mode);

        Assert.True(ArchiveService.IsEncrypted(archive));
        using (var zip = new ZipFile(archive))
        {
            var entry = zip.GetEntry("project/readme.txt");
            Assert.True(entry.IsCrypted);
            Assert.Equal(aesKeySize, entry.AESKeySize);
        }
        // Latin-1 maps each byte to one character, so finding the plain text in the raw bytes
        // would mean readme.txt was stored unencrypted.
        Assert.DoesNotContain("secret plans", Encoding.Latin1.GetString(File.ReadAllBytes(archive)));

        // A wrong password surfaces as InvalidDataException, and the right one restores the
        // content byte for byte.
        Assert.Throws<InvalidDataException>(() => ArchiveService.ExtractAll(archive, Path.Combine(_folder, "wrong"), "wrong password!"));
        ArchiveService.ExtractAll(archive, Path.Combine(_folder, "out"), "correct horse battery");
        Assert.Equal(_payload, File.ReadAllBytes(Path.Combine(_folder, "out", "project", "docs", "data.bin")));
    }

    [Fact]
    public void AnOwnerEmailZipCarriesItsMetadataAndPassesTheMailGuard()
    {
        var archive = Path.Combine(_folder, "owned.zip");
        // NewMetadata creates the archive id that a later read must return unchanged.
        var metadata = ArchiveService.NewMetadata("email", ArchiveEncryptionMode.Aes256, "owner@example.com");
        ArchiveService.Create([_tree], archive, "ZIP", "correct horse battery", ArchiveEncryptionMode.Aes256, metadata);

        Assert.Equal("owned.zip", MailAttachmentGuard.Validate(archive).FileName);
        var read = ArchiveService.ReadAccessMetadata(archive)!;
        Assert.Equal(("email", "owner@example.com", metadata.ArchiveId), (read.AccessMode, read.OwnerEmail, read.ArchiveId));
        using var zip = new ZipFile(archive);
        var page = zip.GetEntry(ArchiveService.AccessPageName);
        // The access page is stored unencrypted next to encrypted entries, so it can be read
        // without the password.
        Assert.False(page.IsCrypted);
        Assert.Contains(metadata.ArchiveId, new StreamReader(zip.GetInputStream(page)).ReadToEnd());
    }

    [Fact]
    public void TheMailGuardRefusesWhatIsNotAnEncryptedZipPayload()
    {
        var plain = Path.Combine(_folder, "plain.zip");
        ArchiveService.Create([_tree], plain, "ZIP");
        // Four inputs are each refused with InvalidDataException and a message naming the reason:
        // an unencrypted zip, a zip holding only directory entries, a file that is not a zip, and
        // a file over the size limit.
        Assert.Contains("is not encrypted", Assert.Throws<InvalidDataException>(() => MailAttachmentGuard.Validate(plain)).Message);

        var folders = Path.Combine(_folder, "folders.zip");
        // Only the empty folder is added, so the zip has a password but holds no file entry.
        ArchiveService.Create([Path.Combine(_tree, "docs", "empty")], folders, "ZIP", "correct horse battery");
        Assert.Contains("does not contain", Assert.Throws<InvalidDataException>(() => MailAttachmentGuard.Validate(folders)).Message);

        var notZip = Path.Combine(_folder, "fake.zip");
        File.WriteAllText(notZip, "not a zip");
        Assert.Contains("not a readable", Assert.Throws<InvalidDataException>(() => MailAttachmentGuard.Validate(notZip)).Message);

        var large = Path.Combine(_folder, "large.zip");
        File.Copy(plain, large);
        // SetLength pads the copy with zero bytes to one byte past MaximumAttachmentBytes, and the
        // expected message is the size-limit one.
        using (var stream = File.OpenWrite(large)) stream.SetLength(MailAttachmentGuard.MaximumAttachmentBytes + 1);
        Assert.Contains("limited to 18.0 MB", Assert.Throws<InvalidDataException>(() => MailAttachmentGuard.Validate(large)).Message);
    }

    /// <summary>
    /// Writes a RAR 4 archive holding one stored file, by the published format: marker block, main
    /// header, file header, data, end block; each header CRC is the low 16 bits of its CRC-32.
    /// </summary>
    private static void WriteStoredRar(string path, string name, byte[] data)
    {
        // The data's full CRC-32 goes into the file header, unlike the block CRCs, which keep only
        // 16 bits.
        var crc = new Crc32();
        crc.Update(data);
        // Slashes become backslashes in the stored name.
        var nameBytes = Encoding.ASCII.GetBytes(name.Replace('/', '\\'));
        using var file = new BinaryWriter(File.Create(path));
        file.Write("Rar!\u001a\u0007\0"u8);
        // The main header body is six zero bytes, so its size field is 7 + 6 = 13.
        WriteBlock(file, 0x73, 0, [0, 0, 0, 0, 0, 0]);
        var header = new MemoryStream();
        var writer = new BinaryWriter(header);
        // Packed and unpacked sizes are both the data length because the file is stored
        // uncompressed.
        writer.Write(data.Length);
        writer.Write(data.Length);
        writer.Write((byte)2);
        writer.Write((uint)crc.Value);
        writer.Write(0x5B8D0000u);
        writer.Write((byte)20);
        writer.Write((byte)0x30);
        writer.Write((ushort)nameBytes.Length);
        writer.Write(0x20);
        writer.Write(nameBytes);
        // The file data follows its header directly.
        WriteBlock(file, 0x74, 0x8000, header.ToArray());
        file.Write(data);
        // The end block has an empty body, so its size field is 7.
        WriteBlock(file, 0x7B, 0x4000, []);
    }

    private static void WriteBlock(BinaryWriter file, byte type, ushort flags, byte[] body)
    {
        // Type, flags and size take five bytes ahead of the body; the 2-byte CRC written before
        // them makes each block 7 + body length bytes, the value stored at offset 3.
        var header = new byte[5 + body.Length];
        header[0] = type;
        BitConverter.GetBytes(flags).CopyTo(header, 1);
        BitConverter.GetBytes((ushort)(7 + body.Length)).CopyTo(header, 3);
        body.CopyTo(header, 5);
        var crc = new Crc32();
        // The CRC covers type, flags, size and body but not the CRC field itself.
        crc.Update(header);
        file.Write((ushort)crc.Value);
        file.Write(header);
    }
}
