/*
 * Holds one archive entry, with Size, Packed and Modified as text and RawSize as a number.
 */
namespace UpgradeRAR;

public sealed class ArchiveItem
{
    public required string Name { get; init; }
    public required string FullName { get; init; }
    public required string Type { get; init; }
    public required string Size { get; init; }
    public required string Packed { get; init; }
    public required string Modified { get; init; }
    public bool IsDirectory { get; init; }
    public long RawSize { get; init; }
}
