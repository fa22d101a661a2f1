/*
 * Describes one published installer release as an immutable record: its edition, version,
 * generation, download location, size, SHA-256 text, publish time, notes and signature text.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpgradeRAR.Licensing;

public sealed record UpdateManifest
{
    public int SchemaVersion { get; init; } = 1;
    public string Product { get; init; } = "UpgradeRAR";
    public string Edition { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>
    /// An integer release generation, the same kind of number as PurchaseGeneration and
    /// UpdatesThroughGeneration in the license claims.
    /// </summary>
    public int Generation { get; init; }
    public string InstallerUrl { get; init; } = "";
    public long InstallerSize { get; init; }
    public string Sha256 { get; init; } = "";
    public DateTimeOffset PublishedUtc { get; init; }
    public string ReleaseNotes { get; init; } = "";
    public string Signature { get; init; } = "";
}
