/*
 * Describes an archive's access settings. ArchiveId is required; the other members default to a
 * version 4 ZIP with no access mode and AES-256, or may be null.
 */
using System.Text.Json;

namespace UpgradeRAR;

internal enum ArchiveEncryptionMode
{
    Aes256,
    WindowsZipCrypto
}

internal sealed class ArchiveAccessMetadata
{
    public int Version { get; set; } = 4;
    public string Product { get; set; } = "UpgradeRAR";
    public required string ArchiveId { get; set; }
    public string ContainerFormat { get; set; } = "ZIP";
    public string UnlockedFormat { get; set; } = "ZIP";
    public string AccessMode { get; set; } = "none";
    public string EncryptionMethod { get; set; } = "AES-256";
    public string? OwnerEmail { get; set; }
    /// <summary>
    /// AccessRequestDialog throws on construction when this is null.
    /// </summary>
    public string? AccessApiBase { get; set; }
    public string? AccessRequestUrl { get; set; }
    public DateTime CreatedUtc { get; set; }
}
