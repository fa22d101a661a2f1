// Stand-in for the Microsoft Graph mail routes that the app calls: me, sendMail, drafts, attachment upload sessions, send and delete.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MailProviders;

internal sealed class Graph(OAuth oauth, Outbox outbox)
{
    private const long RequestLimit = 4 << 20; // JSON requests and upload chunks must stay below 4 MB.
    private const long ChunkUnit = 320 * 1024; // Every chunk but the last is a multiple of 320 KiB.
    private static readonly (string Email, string Name) User = OAuth.Users["microsoft"];
    private readonly ConcurrentDictionary<string, Upload> _uploads = new();

    private sealed class Upload(string draftId, string name, long size)
    {
        public string DraftId { get; } = draftId;
        public string Name { get; } = name;
        public long Size { get; } = size;
        public long Received { get; set; }
    }

    public void Map(WebApplication app)
    {
        var graph = app.MapGroup("/v1.0").RequireHost("graph.microsoft.com");
        // Always returns one fixed account from OAuth.Users, with a fixed id, whatever token
        // passes the check; Microsoft Graph returns the profile of the signed-in user.
        graph.MapGet("/me", (HttpRequest request) => Denied(request, "User.Read") ?? Results.Json(new Dictionary<string, string>
        {
            ["@odata.context"] = "https://graph.microsoft.com/v1.0/$metadata#users/$entity",
            ["id"] = "00000000-0000-0000-0000-00000000c0de", ["displayName"] = User.Name, ["mail"] = User.Email, ["userPrincipalName"] = User.Email
        }));
        graph.MapPost("/me/sendMail", SendMailAsync);
        graph.MapPost("/me/messages", CreateDraftAsync);
        graph.MapPost("/me/messages/{id}/attachments/createUploadSession", CreateUploadSessionAsync);
        graph.MapPut("/me/messages/{id}/attachmentSessions/{session}", PutChunkAsync);
        graph.MapPost("/me/messages/{id}/send", SendDraft);
        graph.MapDelete("/me/messages/{id}", (HttpRequest request, string id) =>
        {
            var denied = Denied(request, "Mail.ReadWrite");
            if (denied != null) return denied;
            if (DraftFolder(id) is not { } folder) return NotFound();
            Directory.Delete(folder, true);
            return Results.NoContent();
        });
    }

    private async Task<IResult> SendMailAsync(HttpRequest request)
    {
        var (body, problem) = await ReadAsync(request, "Mail.Send");
        if (problem != null) return problem;
        if (body?["message"] is not JsonObject message) return Error(400, "ErrorInvalidRequest", "The message is missing.");
        if (Recipients(message) is { } refused) return refused;
        var attachments = new List<(string, byte[])>();
        foreach (var attachment in message["attachments"]?.AsArray() ?? [])
        {
            if ((string?)attachment?["@odata.type"] != "#microsoft.graph.fileAttachment" || attachment["name"] is null || attachment["contentBytes"] is null)
                return Error(400, "ErrorInvalidRequest", "Only file attachments with a name and contentBytes are accepted.");
            attachments.Add(((string)attachment["name"]!, Convert.FromBase64String((string)attachment["contentBytes"]!)));
        }
        outbox.Deliver(Outbox.Compose(User, message, attachments));
        return Results.Accepted();
    }

    private async Task<IResult> CreateDraftAsync(HttpRequest request)
    {
        var (body, problem) = await ReadAsync(request, "Mail.ReadWrite");
        if (problem != null) return problem;
        if (body is not JsonObject message) return Error(400, "ErrorInvalidRequest", "The message is missing.");
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(outbox.Drafts, id);
        Directory.CreateDirectory(Path.Combine(folder, "attachments"));
        File.WriteAllText(Path.Combine(folder, "draft.json"), message.ToJsonString());
        // Answers with only the id, the draft flag and the subject, whereas Microsoft Graph
        // returns the whole created message.
        return Results.Json(new { id, isDraft = true, subject = (string?)message["subject"] }, statusCode: 201);
    }

    private async Task<IResult> CreateUploadSessionAsync(HttpRequest request, string id)
    {
        var (body, problem) = await ReadAsync(request, "Mail.ReadWrite");
        if (problem != null) return problem;
        if (DraftFolder(id) is null) return NotFound();
        var item = body?["AttachmentItem"];
        string? name = (string?)item?["name"];
        long size = item?["size"]?.GetValue<long>() ?? 0;
        if ((string?)item?["attachmentType"] != "file" || string.IsNullOrWhiteSpace(name) || size <= 0)
            return Error(400, "ErrorInvalidRequest", "AttachmentItem needs attachmentType 'file', a name and a positive size.");
        var session = Guid.NewGuid().ToString("N");
        _uploads[session] = new Upload(id, Path.GetFileName(name), size);
        return Results.Json(new
        {
            uploadUrl = $"https://graph.microsoft.com/v1.0/me/messages/{id}/attachmentSessions/{session}",
            expirationDateTime = DateTime.UtcNow.AddHours(1),
            nextExpectedRanges = new[] { "0-" }
        }, statusCode: 201);
    }

    // The upload URL carries its own authorization, as the real one does: no bearer token.
    private async Task<IResult> PutChunkAsync(HttpRequest request, string id, string session)
    {
        if (!_uploads.TryGetValue(session, out var upload) || upload.DraftId != id || DraftFolder(id) is not { } folder) return NotFound();
        using var chunk = new MemoryStream();
        await request.Body.CopyToAsync(chunk);
        ContentRangeHeaderValue.TryParse(request.Headers.ContentRange.ToString(), out var range);
        string? wrong = range is not { Unit: "bytes", From: { } from, To: { } to, Length: { } total } ? "A Content-Range of bytes from-to/total is required."
            : total != upload.Size ? $"The total {total} differs from the session's size {upload.Size}."
            : from != upload.Received ? $"The next expected range starts at {upload.Received}."
            : to - from + 1 != chunk.Length ? "The body length differs from the Content-Range."
            : chunk.Length >= RequestLimit ? "A chunk must be smaller than 4 MB."
            : to + 1 < total && chunk.Length % ChunkUnit != 0 ? "Every chunk but the last must be a multiple of 320 KiB."
            : null;
        if (wrong != null) return Error(400, "InvalidContentRange", wrong);
        var part = Path.Combine(folder, upload.Name + ".upload");
        await using (var file = new FileStream(part, FileMode.Append)) chunk.WriteTo(file);
        upload.Received += chunk.Length;
        if (upload.Received < upload.Size)
            return Results.Json(new { expirationDateTime = DateTime.UtcNow.AddHours(1), nextExpectedRanges = new[] { upload.Received + "-" } });
        File.Move(part, Path.Combine(folder, "attachments", upload.Name), true);
        _uploads.TryRemove(session, out _);
        return Results.Created($"https://graph.microsoft.com/v1.0/me/messages/{id}/attachments/{session}", null);
    }

    private IResult SendDraft(HttpRequest request, string id)
    {
        var denied = Denied(request, "Mail.Send");
        if (denied != null) return denied;
        if (DraftFolder(id) is not { } folder) return NotFound();
        var message = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "draft.json")))!.AsObject();
        if (Recipients(message) is { } refused) return refused;
        var attachments = Directory.GetFiles(Path.Combine(folder, "attachments")).Select(path => (Path.GetFileName(path), File.ReadAllBytes(path)));
        outbox.Deliver(Outbox.Compose(User, message, attachments));
        // The draft is deleted after sending, whereas Microsoft Graph keeps the sent message in
        // the Sent Items folder.
        Directory.Delete(folder, true);
        return Results.Accepted();
    }

    private static IResult? Recipients(JsonObject message)
    {
        var addresses = (message["toRecipients"]?.AsArray() ?? []).Select(to => (string?)to?["emailAddress"]?["address"] ?? "").ToList();
        var refused = addresses.FirstOrDefault(address => address.Length == 0 || Outbox.Refused(address));
        if (addresses.Count > 0 && refused is null) return null;
        return Error(400, "ErrorInvalidRecipients", $"At least one recipient is not valid., Recipient '{refused}' is not resolved. " +
            "All recipients must be resolved before a message can be submitted.");
    }

    private async Task<(JsonNode?, IResult?)> ReadAsync(HttpRequest request, string scope)
    {
        if (Denied(request, scope) is { } denied) return (null, denied);
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        if (buffer.Length >= RequestLimit) return (null, Error(413, "RequestBodyTooLarge", "The maximum request length supported is 4MB."));
        try { return (JsonNode.Parse(buffer.ToArray()), null); }
        catch (JsonException) { return (null, Error(400, "BadRequest", "Unable to read JSON request payload.")); }
    }

    private IResult? Denied(HttpRequest request, string scope) => oauth.Check(request, "microsoft", scope) switch
    {
        401 => Error(401, "InvalidAuthenticationToken", "Access token validation failure."),
        403 => Error(403, "ErrorAccessDenied", "Access is denied. Check credentials and try again."),
        _ => null
    };

    /// <summary>
    /// Only ids made of hex digits resolve, matching the GUIDs this stub gives its drafts. Real
    /// Graph message ids are longer base64-like strings and would be reported as not found here.
    /// </summary>
    private string? DraftFolder(string id)
    {
        var folder = Path.Combine(outbox.Drafts, id);
        return id.All(char.IsAsciiHexDigit) && Directory.Exists(folder) ? folder : null;
    }

    private static IResult NotFound() => Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message, innerError = new { date = DateTime.UtcNow, requestId = Guid.NewGuid() } } }, statusCode: status);
}
