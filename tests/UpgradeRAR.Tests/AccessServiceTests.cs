/*
 * Starts the stubs/AccessService project as a separate dotnet process on a loopback port and
 * drives it through AccessClient to test mail-verified device registration and owner-approved
 * access requests. The fixture builds the project if its dll is missing and waits until it answers
 * HTTP. It then reads the mails the service writes as files into a temporary outbox, taking
 * verification codes and the owner's Accept or Deny links from them. The tests share one service
 * instance through IClassFixture, so outbox files from earlier tests stay until disposal.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace UpgradeRAR.Tests;

/// <summary>Runs the access service stand-in (stubs/AccessService) on a free loopback port.</summary>
public sealed class AccessServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// One client shared by all fixture instances; its default timeout applies to each readiness
    /// poll and each link click.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Null until InitializeAsync starts the process; the null-conditional calls in DisposeAsync
    /// allow for that.
    /// </summary>
    private Process? _service;

    /// <summary>
    /// Created when the fixture is constructed, passed to the service as --outbox, and removed with
    /// its contents in DisposeAsync.
    /// </summary>
    public string Outbox { get; } = Directory.CreateTempSubdirectory("access-outbox-").FullName;
    public string ApiBase { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var root = output;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "AccessService"))) root = root.Parent!;
        var project = Path.Combine(root.FullName, "stubs", "AccessService");
        // The output folder is expected to be bin/<configuration>/<framework>, so for
        // bin/Debug/net10.0 the parent's name gives "Debug", which selects the service build of
        // the same configuration.
        var configuration = output.Parent!.Name;
        var dll = Path.Combine(project, "bin", configuration, "net10.0", "AccessService.dll");
        if (!File.Exists(dll))
            await Process.Start("dotnet", ["build", project, "-c", configuration])!.WaitForExitAsync();

        // Binding to port 0 lets the OS pick a free port; the listener is stopped right away so
        // the service can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ApiBase = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        _service = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", ApiBase, "--outbox", Outbox])
            { RedirectStandardOutput = true })!;
        // Reading the redirected output keeps its pipe from filling up and stalling the service.
        _service.BeginOutputReadLine();
        for (var attempt = 0; ; attempt++)
        {
            // Any HTTP response, even an error status, counts as ready because GetAsync throws
            // only when no response arrives; up to 150 failures are retried 200 ms apart, about 30
            // seconds, and the 151st propagates.
            try { (await Http.GetAsync(ApiBase)).Dispose(); return; }
            catch (HttpRequestException) when (attempt < 150) { await Task.Delay(200); }
        }
    }

    public Task DisposeAsync()
    {
        // Kill(true) ends the whole process tree before the outbox is deleted.
        _service?.Kill(true);
        _service?.WaitForExit();
        Directory.Delete(Outbox, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Files are sorted by name and the last one whose text starts with that recipient line is
    /// used; Last throws if the address has no mail yet.
    /// </summary>
    public string LastMailTo(string email) => Directory.GetFiles(Outbox).Order()
        .Select(File.ReadAllText).Last(mail => mail.StartsWith($"To: {email}\n"));

    /// <summary>
    /// The first standalone run of six digits in that mail is taken as the code.
    /// </summary>
    public string CodeFor(string email) => Regex.Match(LastMailTo(email), @"\b\d{6}\b").Value;

    internal async Task<(string DeviceId, string Token)> VerifyAsync(AccessClient client, string email)
    {
        // Each call makes a fresh device id, so one address can be verified as several devices.
        var deviceId = Guid.NewGuid().ToString("N");
        var challenge = await client.StartVerificationAsync(email, "Test", deviceId, default);
        var registration = await client.VerifyDeviceAsync(challenge.ChallengeId, CodeFor(email), deviceId, default);
        Assert.Equal(email, registration.Email);
        return (deviceId, registration.DeviceToken);
    }

    /// <summary>Follows the Accept or Deny link of the owner's last mail, as the owner would.</summary>
    public async Task OwnerClicksAsync(string owner, string action)
    {
        // Takes the non-space text after "Accept: " or "Deny: " in the owner's latest mail and
        // requests it; a non-success status fails the test.
        var link = Regex.Match(LastMailTo(owner), action + @": (\S+)").Groups[1].Value;
        using var response = await Http.GetAsync(link);
        response.EnsureSuccessStatusCode();
    }
}

/// <summary>
/// Each test uses its own addresses, so LastMailTo cannot pick up a mail from another test on the
/// shared service.
/// </summary>
public sealed class AccessServiceTests(AccessServiceFixture service) : IClassFixture<AccessServiceFixture>
{
    private readonly AccessClient _client = new(service.ApiBase);

    [Fact]
    public async Task AcceptedRequesterGetsTheSecretThatOpensTheZipAndIsApprovedAtOnceLater()
    {
        var owner = await service.VerifyAsync(_client, "owner@example.test");
        var folder = Directory.CreateTempSubdirectory("urar-approval-").FullName;
        var source = Path.Combine(folder, "report.txt");
        File.WriteAllText(source, "quarterly numbers");
        var archive = Path.Combine(folder, "report.zip");
        // The owner email, archive id and request URL go into the zip's access metadata, which the
        // reader side then uses to file its request.
        await ArchiveService.CreateEmailProtectedAsync([source], archive, ArchiveEncryptionMode.Aes256,
            "owner@example.test", service.ApiBase, owner.DeviceId, owner.Token, default);
        MailAttachmentGuard.Validate(archive);
        var metadata = ArchiveService.ReadAccessMetadata(archive)!;
        Assert.Equal(("approval", "owner@example.test"), (metadata.AccessMode, metadata.OwnerEmail));
        Assert.StartsWith(service.ApiBase, metadata.AccessRequestUrl);

        var reader = await service.VerifyAsync(_client, "reader@example.test");
        // The request stays pending until the owner acts, and its status carries no secret before
        // then.
        var receipt = await _client.CreateRequestAsync(metadata.ArchiveId, "Please", reader.DeviceId, reader.Token, default);
        Assert.Equal("pending", receipt.Status);
        Assert.Equal(new AccessRequestStatus("pending", null), await _client.GetRequestStatusAsync(
            receipt.RequestId, receipt.RequestToken, reader.DeviceId, reader.Token, default));

        await service.OwnerClicksAsync("owner@example.test", "Accept");
        var approved = await _client.GetRequestStatusAsync(receipt.RequestId, receipt.RequestToken, reader.DeviceId, reader.Token, default);
        Assert.Equal("approved", approved.Status);
        // The secret handed out after approval must be the password that opens the AES-encrypted
        // zip.
        ArchiveService.ExtractAll(archive, Path.Combine(folder, "out"), approved.UnlockSecret);
        Assert.Equal("quarterly numbers", File.ReadAllText(Path.Combine(folder, "out", "report.txt")));

        // A second request from an already approved device is approved at once and returns the
        // same secret.
        var again = await _client.CreateRequestAsync(metadata.ArchiveId, "Again", reader.DeviceId, reader.Token, default);
        Assert.Equal("approved", again.Status);
        Assert.Equal(approved.UnlockSecret, (await _client.GetRequestStatusAsync(
            again.RequestId, again.RequestToken, reader.DeviceId, reader.Token, default)).UnlockSecret);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task DeniedRequestGetsNoSecret()
    {
        var owner = await service.VerifyAsync(_client, "owner2@example.test");
        var archiveId = Guid.NewGuid().ToString("N");
        // Registers an archive id and its secret directly; no zip is built for the denial path.
        await _client.RegisterArchiveAsync(archiveId, "plans.zip", "other-secret", owner.DeviceId, owner.Token, default);
        var reader = await service.VerifyAsync(_client, "reader2@example.test");
        var receipt = await _client.CreateRequestAsync(archiveId, "Please", reader.DeviceId, reader.Token, default);

        await service.OwnerClicksAsync("owner2@example.test", "Deny");
        Assert.Equal(new AccessRequestStatus("denied", null), await _client.GetRequestStatusAsync(
            receipt.RequestId, receipt.RequestToken, reader.DeviceId, reader.Token, default));
    }

    [Fact]
    public async Task WrongCodeIsRefusedWithTheServiceMessage()
    {
        var challenge = await _client.StartVerificationAsync("someone@example.test", "Someone", "device-3", default);
        // Adding one modulo a million always gives a different six-digit code: 999999 wraps to
        // 000000 and 000041 becomes 000042.
        var wrong = ((int.Parse(service.CodeFor("someone@example.test")) + 1) % 1_000_000).ToString("D6");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _client.VerifyDeviceAsync(challenge.ChallengeId, wrong, "device-3", default));
        // The service's error text reaches the caller unchanged as the exception message.
        Assert.Equal("The verification code is wrong.", error.Message);
    }
}
