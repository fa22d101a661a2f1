/*
 * Fixed edition constants: the product names, release numbers and default endpoints for access
 * requests and update checks.
 */
namespace UpgradeRAR;

internal static class EditionInfo
{
    public static bool IsStandard { get; }
    /// <summary>
    /// Defined as the negation of IsStandard, so the two flags never disagree.
    /// </summary>
    public static bool IsPro => !IsStandard;
    public const string Name = "Upgrade RAR Pro";
    public const string ShortName = "Pro";
    public const string Version = "1.1.10";
    public const int ReleaseGeneration = 1;
    public const string DefaultAccessApiBase = "https://vendor.example/wp-json/upgrade-rar/v1/";
    public const string DefaultUpdateManifestUrl = "https://vendor.example/software/upgrade-rar/updates/pro.json";
}
