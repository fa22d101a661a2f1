/*
 * Tests the 14-day trial of LicenseService, its clock-rollback and damaged-file checks,
 * license-key signature checks and the edition without a trial. EvaluateAt takes explicit times,
 * so results do not depend on the real clock. Each test keeps its trial file in a fresh temporary
 * folder, and the first evaluation without a key creates that file.
 */
using UpgradeRAR.Licensing;
using Xunit;

namespace UpgradeRAR.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// Fixed starting instant from which every evaluation is offset.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Directory.CreateTempSubdirectory("urar-license-").FullName;
    private string TrialPath => Path.Combine(_folder, "trial.dat");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void FirstRunStartsTheTrialAndLaterRunsKeepIt()
    {
        var first = LicenseService.EvaluateAt(null, TrialPath, Start);
        Assert.Equal(ProLicenseMode.Trial, first.Mode);
        Assert.True(first.TrialStartedNow);
        Assert.True(first.IsArchiveFeaturesActive);
        Assert.Equal("TRIAL • 14 days", first.DisplayText);

        // Ten days and one hour in, 3.96 days remain and the display shows 4, so partial days
        // round up.
        var later = LicenseService.EvaluateAt(null, TrialPath, Start.AddDays(10).AddHours(1));
        Assert.Equal(ProLicenseMode.Trial, later.Mode);
        Assert.False(later.TrialStartedNow);
        Assert.Equal("TRIAL • 4 days", later.DisplayText);

        // At exactly 14 days the trial has expired.
        var expired = LicenseService.EvaluateAt(null, TrialPath, Start.AddDays(14));
        Assert.Equal(ProLicenseMode.Expired, expired.Mode);
        Assert.False(expired.IsArchiveFeaturesActive);
    }

    [Theory]
    [InlineData(4, true)]
    [InlineData(6, false)]
    public void AClockMovedBackMoreThanFiveMinutesIsRefused(int minutesBack, bool stillTrial)
    {
        // The first call at day 2 creates the trial and records that time; a later call up to five
        // minutes earlier is still accepted.
        LicenseService.EvaluateAt(null, TrialPath, Start.AddDays(2));
        var status = LicenseService.EvaluateAt(null, TrialPath, Start.AddDays(2).AddMinutes(-minutesBack));
        Assert.Equal(stillTrial ? ProLicenseMode.Trial : ProLicenseMode.Expired, status.Mode);
    }

    [Fact]
    public void ADamagedTrialFileIsRefused()
    {
        LicenseService.EvaluateAt(null, TrialPath, Start);
        var bytes = File.ReadAllBytes(TrialPath);
        // Flipping every bit of the last byte is enough for the file to be reported as damaged.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(TrialPath, bytes);
        var status = LicenseService.EvaluateAt(null, TrialPath, Start.AddDays(1));
        Assert.Equal(ProLicenseMode.Expired, status.Mode);
        Assert.Contains("damaged", status.Detail);
    }

    [Fact]
    public void AKeySignedByAnotherKeyPairIsRefusedAndFallsThroughToTheTrial()
    {
        // A freshly generated key pair is not the one the service checks against, so the signature
        // check fails.
        var (privateKey, _) = LicenseSigner.GenerateKeyPair();
        var key = LicenseSigner.Create365DayProLicense(privateKey, "Ada", "ada@example.com", Start);
        var validation = LicenseService.ValidateLicenseKey(key, Start.AddDays(1));
        Assert.False(validation.IsValid);
        Assert.Contains("signature", validation.Message);

        // The invalid key is ignored and the trial starts as if no key were given.
        Assert.Equal(ProLicenseMode.Trial, LicenseService.EvaluateAt(key, TrialPath, Start.AddDays(1)).Mode);
    }

    [Fact]
    public void TheStandardEditionOffersNoTrial()
    {
        // Passing false selects the edition without a trial, and no trial file is written.
        var status = LicenseService.EvaluateEditionAt(null, TrialPath, Start, false);
        Assert.Equal(ProLicenseMode.Expired, status.Mode);
        Assert.Equal("STANDARD LICENSE REQUIRED", status.DisplayText);
        Assert.False(File.Exists(TrialPath));
    }
}
