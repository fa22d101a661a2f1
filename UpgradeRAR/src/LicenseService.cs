/*
 * Decides which license mode gates archive features and approval, trying a signed license key
 * first and a local trial record second. EvaluateEditionAt checks the key through LicenseVerifier,
 * using a public key PEM read once from an embedded resource and cached. A valid Standard key maps
 * to Standard or UpdateNotIncluded by its generation, and any other valid key maps to Pro. Without
 * a usable key, a Pro edition consults the trial file, which is DPAPI-encrypted JSON holding start
 * and last-seen times and is rewritten on each check. Other editions get a
 * Standard-license-required status.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UpgradeRAR.Licensing;

namespace UpgradeRAR;

/// <summary>
/// Reader is produced only by ReaderStatus; Expired is returned both after a trial ends and
/// whenever a non-Pro edition has no valid key.
/// </summary>
internal enum ProLicenseMode
{
    Reader,
    Trial,
    Pro,
    Standard,
    UpdateNotIncluded,
    Expired
}

internal sealed record ProLicenseStatus(
    ProLicenseMode Mode,
    bool IsArchiveFeaturesActive,
    bool IsApprovalActive,
    string DisplayText,
    string Detail,
    DateTimeOffset? ExpiresUtc = null,
    LicenseClaims? Claims = null,
    bool TrialStartedNow = false)
{
    /// <summary>
    /// Alias of IsArchiveFeaturesActive, so a Standard license counts as active here even though
    /// its IsApprovalActive is false.
    /// </summary>
    public bool IsProActive => IsArchiveFeaturesActive;
}

internal static class LicenseService
{
    public const int TrialDays = 14;
    /// <summary>
    /// Fixed DPAPI entropy: a trial file can be unprotected only by the same Windows user with this
    /// same value, so changing the string makes existing files unreadable, which EvaluateTrial
    /// reports as damaged.
    /// </summary>
    private static readonly byte[] TrialEntropy =
        SHA256.HashData(Encoding.UTF8.GetBytes("UpgradeRAR.Pro.Trial.v1"));
    /// <summary>
    /// Holds the PEM text after the first LoadPublicKey call and is reused afterwards.
    /// </summary>
    private static string? _publicKeyPem;

    public static ProLicenseStatus Evaluate(string? licenseKey, string trialStatePath, bool isProEdition) =>
        EvaluateEditionAt(licenseKey, trialStatePath, DateTimeOffset.UtcNow, isProEdition);

    /// <summary>
    /// Takes an explicit clock and always evaluates as the Pro edition.
    /// </summary>
    internal static ProLicenseStatus EvaluateAt(string? licenseKey, string trialStatePath, DateTimeOffset nowUtc) =>
        EvaluateEditionAt(licenseKey, trialStatePath, nowUtc, true);

    internal static ProLicenseStatus EvaluateEditionAt(
        string? licenseKey,
        string trialStatePath,
        DateTimeOffset nowUtc,
        bool isProEdition)
    {
        // Normalised to UTC so key expiry, trial times and stored values share one offset.
        var now = nowUtc.ToUniversalTime();
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            var validation = ValidateLicenseKey(licenseKey, now);
            // An invalid key is not reported here; its message is dropped and evaluation falls
            // through to the trial or Standard-required path.
            if (validation.IsValid && validation.Claims is { } claims)
            {
                if (string.Equals(claims.Product, "UpgradeRAR-Standard", StringComparison.Ordinal))
                {
                    if (claims.UpdatesThroughGeneration < 1)
                    {
                        return new ProLicenseStatus(
                            ProLicenseMode.UpdateNotIncluded,
                            false,
                            false,
                            "UPDATE LICENSE REQUIRED",
                            $"This lifetime Standard license covers product generations through {claims.UpdatesThroughGeneration}, but this build is generation {1}. The licensed older build remains valid.",
                            Claims: claims);
                    }

                    // For example, UpdatesThroughGeneration 3 gives 2 updates left, and 1 gives 0.
                    var remainingUpdates = Math.Max(0, claims.UpdatesThroughGeneration - 1);
                    return new ProLicenseStatus(
                        ProLicenseMode.Standard,
                        true,
                        false,
                        $"STANDARD • {remainingUpdates} updates left",
                        $"Lifetime Standard license for {claims.CustomerName} ({claims.CustomerEmail}). This build is covered; {remainingUpdates} future product updates remain included.",
                        Claims: claims);
                }

                // Partial days round up, so 2.3 days gives 3, and the count never shows below 1;
                // approval follows the edition flag.
                var days = Math.Max(1, (int)Math.Ceiling((claims.ExpiresUtc - now).TotalDays));
                return new ProLicenseStatus(
                    ProLicenseMode.Pro,
                    true,
                    isProEdition,
                    $"PRO • {days} days",
                    $"Annual Pro license for {claims.CustomerName} ({claims.CustomerEmail}) through {claims.ExpiresUtc.ToLocalTime():yyyy-MM-dd}.",
                    claims.ExpiresUtc,
                    claims);
            }
        }

        if (isProEdition)
        {
            // The first call for a path creates and saves a new trial, so merely evaluating starts
            // the 14-day clock.
            var trial = EvaluateTrial(trialStatePath, now);
            if (trial.IsActive)
            {
                return new ProLicenseStatus(
                    ProLicenseMode.Trial,
                    true,
                    true,
                    $"TRIAL • {trial.DaysRemaining} days",
                    $"Your 14-day Upgrade RAR Pro trial is active through {trial.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}.",
                    trial.ExpiresUtc,
                    null,
                    trial.StartedNow);
            }
            return new ProLicenseStatus(
                ProLicenseMode.Expired,
                false,
                false,
                "PRO EXPIRED",
                trial.Message.Length > 0
                    ? trial.Message
                    : "The Pro subscription or 14-day trial has expired. Enter a valid annual Pro or lifetime Standard license.",
                trial.ExpiresUtc,
                null,
                false);
        }

        return new ProLicenseStatus(
            ProLicenseMode.Expired,
            false,
            false,
            "STANDARD LICENSE REQUIRED",
            "Activate a €25 lifetime Standard license. It includes this version and the next two product updates.",
            null,
            null,
            false);
    }

    /// <summary>
    /// Only leading and trailing whitespace is trimmed; without nowUtc the current time is used.
    /// </summary>
    public static LicenseValidationResult ValidateLicenseKey(string key, DateTimeOffset? nowUtc = null) =>
        LicenseVerifier.Validate(key.Trim(), LoadPublicKey(), nowUtc ?? DateTimeOffset.UtcNow);

    /// <summary>
    /// A fixed status for callers; EvaluateEditionAt never returns it.
    /// </summary>
    public static ProLicenseStatus ReaderStatus { get; } = new(
        ProLicenseMode.Reader,
        false,
        false,
        "READER MODE",
        "A Standard lifetime or active Pro license is required to create archives and use all formats.");
    private static string LoadPublicKey()
    {
        if (!string.IsNullOrWhiteSpace(_publicKeyPem))
            return _publicKeyPem;

        var assembly = Assembly.GetExecutingAssembly();
        // SingleOrDefault throws if more than one resource name ends with this suffix, and a
        // missing resource throws InvalidOperationException.
        var resourceName = assembly.GetManifestResourceNames().SingleOrDefault(name =>
            name.EndsWith("license-public-key.pem", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("The Upgrade RAR license public key is missing.");
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The Upgrade RAR license public key could not be opened.");
        using var reader = new StreamReader(stream, Encoding.ASCII);
        _publicKeyPem = reader.ReadToEnd();
        return _publicKeyPem;
    }

    internal static string GetPublicKeyPem() => LoadPublicKey();
    private static TrialEvaluation EvaluateTrial(string path, DateTimeOffset nowUtc)
    {
        try
        {
            var startedNow = false;
            TrialState state;
            // A missing file starts a trial at now, with start and last-seen equal; StartedNow
            // lets the caller react to the first run.
            if (!File.Exists(path))
            {
                state = new TrialState(nowUtc, nowUtc);
                startedNow = true;
            }
            else
            {
                var encrypted = File.ReadAllBytes(path);
                // Throws for a file from another user, a different entropy or altered bytes; the
                // catch below turns that into an inactive trial.
                var plaintext = ProtectedData.Unprotect(encrypted, TrialEntropy, DataProtectionScope.CurrentUser);
                state = JsonSerializer.Deserialize<TrialState>(plaintext)
                    ?? throw new InvalidDataException("Trial state is empty.");
            }

            var expires = state.StartedUtc.AddDays(TrialDays);
            // Allows five minutes of backward drift: if last seen was 12:00, a clock reading of
            // 11:56 passes and 11:54 fails, and the file is not rewritten, so the later time stays
            // recorded.
            if (nowUtc.AddMinutes(5) < state.LastSeenUtc)
            {
                return new TrialEvaluation(
                    false,
                    0,
                    expires,
                    false,
                    "The system clock was moved backwards. A valid license is required.");
            }
            // LastSeen only moves forward, so drift within the tolerance never lowers it.
            if (nowUtc > state.LastSeenUtc)
                state = state with { LastSeenUtc = nowUtc };

            // Also persists a newly started trial; a write failure jumps to the catch and reports
            // the trial as inactive.
            SaveTrial(path, state);
            var active = nowUtc < expires;
            // Expiry 13.1 days ahead gives 14; a trial in its last minutes still shows 1.
            var remaining = active ? Math.Max(1, (int)Math.Ceiling((expires - nowUtc).TotalDays)) : 0;
            return new TrialEvaluation(
                active,
                remaining,
                expires,
                startedNow,
                active ? "" : "The 14-day Pro trial has expired. Enter an annual Pro or lifetime Standard license.");
        }
        catch
        {
            // Any exception, whether unreadable, undecryptable or malformed JSON or a failed
            // write, reports no active trial, with the expiry set to now.
            return new TrialEvaluation(
                false,
                0,
                nowUtc,
                false,
                "The protected trial record is missing or damaged. A valid license is required.");
        }
    }

    private static void SaveTrial(string path, TrialState state)
    {
        // Creates the parent folder first so the first save succeeds on a fresh profile; the path
        // must include a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(state);
        var encrypted = ProtectedData.Protect(plaintext, TrialEntropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, encrypted);
    }
    /// <summary>
    /// The only data persisted for a trial: when it began and the latest clock time seen.
    /// </summary>
    private sealed record TrialState(DateTimeOffset StartedUtc, DateTimeOffset LastSeenUtc);
    private sealed record TrialEvaluation(
        bool IsActive,
        int DaysRemaining,
        DateTimeOffset ExpiresUtc,
        bool StartedNow,
        string Message);
}
