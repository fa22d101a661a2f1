// Stand-in for the mail providers that the app calls by their real host names, on 127.0.0.1 (HTTPS on 443, SMTP on 2525): tests and manual runs only.
using System.Net;
using System.Text.Json;
using MailProviders;
using MimeKit;

var state = Environment.GetEnvironmentVariable("MAIL_PROVIDERS_STATE") ?? Path.Combine(Path.GetTempPath(), "mail-providers-stand-in");
var certificate = Certificates.LoadOrCreate(state);
var outbox = new Outbox(state);
var oauth = new OAuth();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = 64 << 20;
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) => oauth.Authorize(request, "google")).RequireHost("accounts.google.com");
app.MapPost("/token", (HttpRequest request) => oauth.TokenAsync(request, "google")).RequireHost("oauth2.googleapis.com");
app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest request) => oauth.Authorize(request, "microsoft")).RequireHost("login.microsoftonline.com");
app.MapPost("/{tenant}/oauth2/v2.0/token", (HttpRequest request) => oauth.TokenAsync(request, "microsoft")).RequireHost("login.microsoftonline.com");

app.MapPost("/gmail/v1/users/me/messages/send", async (HttpRequest request) =>
{
    int status = oauth.Check(request, "google", "https://www.googleapis.com/auth/gmail.send");
    if (status == 401) return GoogleError(401, "Request had invalid authentication credentials.", "UNAUTHENTICATED");
    if (status == 403) return GoogleError(403, "Request had insufficient authentication scopes.", "PERMISSION_DENIED");
    byte[] raw;
    MimeMessage message;
    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        var text = body.RootElement.GetProperty("raw").GetString()!.Replace('-', '+').Replace('_', '/');
        raw = Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        message = MimeMessage.Load(new MemoryStream(raw));
    }
    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ParseException)
    {
        return GoogleError(400, "Invalid value for ByteString: raw", "INVALID_ARGUMENT");
    }
    var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes).ToList();
    if (recipients.Count == 0) return GoogleError(400, "Recipient address required", "INVALID_ARGUMENT");
    // A refused recipient fails the whole send at once with a 400, whereas the real Gmail API
    // accepts the message and reports an undeliverable address later in a bounce mail.
    if (recipients.Any(mailbox => Outbox.Refused(mailbox.Address))) return GoogleError(400, "Invalid To header", "INVALID_ARGUMENT");
    var id = outbox.Deliver(raw);
    return Results.Json(new { id, threadId = id, labelIds = new[] { "SENT" } });
}).RequireHost("gmail.googleapis.com");

new Graph(oauth, outbox).Map(app);

var smtpPort = builder.Configuration.GetValue("SmtpPort", 2525);
var smtp = Smtp.StartAsync(smtpPort, builder.Configuration["SmtpUser"] ?? "sender@example.com",
    builder.Configuration["SmtpPassword"] ?? "stand-in-app-password", certificate, outbox, app.Lifetime.ApplicationStopping);
await app.StartAsync();
Console.WriteLine($"Mail providers stand-in ready: HTTPS on 127.0.0.1:443, SMTP (STARTTLS, AUTH) on 127.0.0.1:{smtpPort}.");
Console.WriteLine($"CA certificate: {Certificates.CaPath(state)}; delivered messages: {outbox.Folder}; recipients fail@… are refused.");
await Task.WhenAny(app.WaitForShutdownAsync(), smtp);
if (!smtp.IsFaulted) return 0;
Console.Error.WriteLine("The SMTP listener stopped: " + smtp.Exception!.GetBaseException().Message);
return 1;

static IResult GoogleError(int code, string message, string status) =>
    Results.Json(new { error = new { code, message, status } }, statusCode: code);
