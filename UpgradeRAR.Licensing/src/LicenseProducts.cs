/*
 * Holds fixed product identifier strings for the two licensed editions.
 */
namespace UpgradeRAR.Licensing;

public static class LicenseProducts
{
    public const string Pro = "UpgradeRAR-Pro";
    public const string Standard = "UpgradeRAR-Standard";
}
