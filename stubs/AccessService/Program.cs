// Stand-in for the vendor's access service: the routes that AccessClient calls, kept in memory; mails go to an outbox folder and the console.
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var outbox = Path.GetFullPath(app.Configuration["outbox"] ?? app.Configuration["ACCESS_OUTBOX"] ?? "outbox");
Directory.CreateDirectory(outbox);
const int CodeSeconds = 600;
var mailCount = 0;
var challenges = new ConcurrentDictionary<string, Challenge>();
var devices = new ConcurrentDictionary<string, Device>();
var archives = new ConcurrentDictionary<string, Archive>();
var requests = new ConcurrentDictionary<string, AccessRequest>();
var approvals = new ConcurrentDictionary<(string ArchiveId, string Email), bool>();

static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
static IResult Refuse(int status, string message) => Results.Json(new { message }, statusCode: status);
static string Base(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}/";

void Mail(string to, string subject, string body)
{
    var text = $"To: {to}\nSubject: {subject}\n\n{body}\n";
    var n = Interlocked.Increment(ref mailCount);
    File.WriteAllText(Path.Combine(outbox, $"{n:D4}-{DateTime.UtcNow:yyyyMMddHHmmss}.txt"), text);
    Console.WriteLine($"--- mail {n} ---\n{text}");
}

Device? FindDevice(string? deviceId, string? deviceToken) =>
    deviceToken is not null && devices.TryGetValue(deviceToken, out var device) && device.DeviceId == deviceId ? device : null;

app.MapPost("verification/start", (StartBody body) =>
{
    var email = body.Email?.Trim() ?? "";
    if (!MailAddress.TryCreate(email, out _) || string.IsNullOrWhiteSpace(body.DisplayName) || string.IsNullOrWhiteSpace(body.DeviceId))
        return Refuse(400, "A valid email address, a name and a device ID are required.");
    // A new code replaces the older ones of the same device.
    foreach (var old in challenges.Where(c => c.Value.DeviceId == body.DeviceId)) challenges.TryRemove(old.Key, out _);
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    var challengeId = Random(16);
    challenges[challengeId] = new Challenge(email, body.DisplayName.Trim(), body.DeviceId, code, DateTime.UtcNow.AddSeconds(CodeSeconds));
    Mail(email, "Your Upgrade RAR verification code",
        $"Hello {body.DisplayName.Trim()},\n\nYour verification code is {code}. It expires in {CodeSeconds / 60} minutes.");
    return Results.Ok(new { challengeId, expiresInSeconds = CodeSeconds });
});

app.MapPost("verification/verify", (VerifyBody body) =>
{
    if (body.ChallengeId is null || !challenges.TryGetValue(body.ChallengeId, out var challenge) || challenge.DeviceId != body.DeviceId)
        return Refuse(400, "The verification request is unknown. Send a new code.");
    if (DateTime.UtcNow > challenge.Expires)
    {
        challenges.TryRemove(body.ChallengeId, out _);
        return Refuse(400, "The verification code has expired. Send a new code.");
    }
    if (body.Code?.Trim() != challenge.Code)
        return Refuse(400, "The verification code is wrong.");
    challenges.TryRemove(body.ChallengeId, out _);
    var deviceToken = Random(32);
    devices[deviceToken] = new Device(challenge.DeviceId, challenge.Email, challenge.DisplayName);
    return Results.Ok(new { email = challenge.Email, displayName = challenge.DisplayName, deviceToken });
});

app.MapPost("archives", (ArchiveBody body, HttpContext context) =>
{
    if (FindDevice(body.DeviceId, body.DeviceToken) is not { } device) return Refuse(401, "This device is not verified. Verify your email again.");
    if (string.IsNullOrWhiteSpace(body.ArchiveId) || string.IsNullOrEmpty(body.UnlockSecret))
        return Refuse(400, "An archive ID and an unlock secret are required.");
    if (archives.TryGetValue(body.ArchiveId, out var known) && known.Owner != device.Email)
        return Refuse(409, "This archive ID belongs to another owner.");
    archives[body.ArchiveId] = new Archive(device.Email, body.ArchiveName ?? body.ArchiveId, body.UnlockSecret);
    return Results.Ok(new { accessRequestUrl = Base(context) + "requests/new?archiveId=" + Uri.EscapeDataString(body.ArchiveId) });
});

app.MapPost("requests", (RequestBody body, HttpContext context) =>
{
    if (FindDevice(body.DeviceId, body.DeviceToken) is not { } device) return Refuse(401, "This device is not verified. Verify your email again.");
    if (body.ArchiveId is null || !archives.TryGetValue(body.ArchiveId, out var archive))
        return Refuse(404, "The access service does not know this archive.");
    var request = new AccessRequest(body.ArchiveId, device.Email, body.DeviceId!, Random(32), Random(16));
    var requestId = Random(12);
    if (device.Email == archive.Owner || approvals.ContainsKey((body.ArchiveId, device.Email)))
        request.Status = "approved";
    else
    {
        var link = Base(context) + "requests/" + requestId + "/";
        Mail(archive.Owner, $"Access request for {archive.Name}",
            $"{device.DisplayName} <{device.Email}> asks to open \"{archive.Name}\" (archive ID {body.ArchiveId}).\n\n" +
            $"Message: {body.Message}\n\nAccept: {link}accept?key={request.OwnerKey}\nDeny: {link}deny?key={request.OwnerKey}");
    }
    requests[requestId] = request;
    return Results.Ok(new { requestId, requestToken = request.RequestToken, status = request.Status });
});

app.MapGet("requests/{requestId}", (string requestId, string? requestToken, string? deviceId, string? deviceToken) =>
{
    if (FindDevice(deviceId, deviceToken) is null) return Refuse(401, "This device is not verified. Verify your email again.");
    if (!requests.TryGetValue(requestId, out var request) || request.RequestToken != requestToken || request.DeviceId != deviceId)
        return Refuse(404, "The access request is unknown.");
    var secret = request.Status == "approved" ? archives[request.ArchiveId].UnlockSecret : null;
    return Results.Ok(new { status = request.Status, unlockSecret = secret });
});

IResult Decide(string requestId, string? key, bool accept)
{
    if (!requests.TryGetValue(requestId, out var request) || request.OwnerKey != key)
        return Refuse(404, "The access request is unknown or the link is wrong.");
    request.Status = accept ? "approved" : "denied";
    if (accept) approvals[(request.ArchiveId, request.Email)] = true;
    return Results.Text($"The request of {request.Email} for archive {request.ArchiveId} is {request.Status}.");
}

app.MapGet("requests/{requestId}/accept", (string requestId, string? key) => Decide(requestId, key, true));
app.MapGet("requests/{requestId}/deny", (string requestId, string? key) => Decide(requestId, key, false));

Console.WriteLine($"Access service stand-in; outbox: {outbox}");
app.Run();

record StartBody(string? Email, string? DisplayName, string? DeviceId);
record VerifyBody(string? ChallengeId, string? Code, string? DeviceId);
record ArchiveBody(string? ArchiveId, string? ArchiveName, string? UnlockSecret, string? DeviceId, string? DeviceToken);
record RequestBody(string? ArchiveId, string? Message, string? DeviceId, string? DeviceToken);
record Challenge(string Email, string DisplayName, string DeviceId, string Code, DateTime Expires);
record Device(string DeviceId, string Email, string DisplayName);
record Archive(string Owner, string Name, string UnlockSecret);

class AccessRequest(string archiveId, string email, string deviceId, string requestToken, string ownerKey)
{
    public string ArchiveId { get; } = archiveId;
    public string Email { get; } = email;
    public string DeviceId { get; } = deviceId;
    public string RequestToken { get; } = requestToken;
    public string OwnerKey { get; } = ownerKey;
    public string Status { get; set; } = "pending";
}
