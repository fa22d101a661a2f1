/*
 * Sends an encrypted archive by email through Gmail, Microsoft Graph or SMTP, after checking the
 * profile, recipient, subject and attachment. SendAsync validates the input, then picks a provider
 * path. The OAuth paths first get a fresh access token and save any rotated refresh token through
 * the shared store. Gmail gets one base64url-encoded MIME message. Graph gets either one JSON
 * sendMail call or, for large files, a chunked upload into a draft. The remaining helpers build
 * request bodies and turn provider error bodies into exception text.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UpgradeRAR;

internal sealed class MailDeliveryService
{
    /// <summary>
    /// At this size the base64 form of the file is about 4.1 million characters, before the JSON
    /// around it.
    /// </summary>
    private const long MicrosoftSimpleAttachmentLimit = 3_080_192; // five MiB operation minus JSON/base64 headroom.
    /// <summary>
    /// 3,932,160 is 12 × 327,680 bytes, so every chunk except the last stays aligned to 320 KiB.
    /// </summary>
    private const int GraphChunkBytes = 3_932_160; // 320 KiB multiple; comfortably below Graph's 4 MiB chunk limit.
    /// <summary>
    /// One client is shared by all sends, and its ten-minute timeout covers each single request,
    /// including each chunk PUT.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly MailAccountStore _store;

    public MailDeliveryService(MailAccountStore store) => _store = store;

    /// <summary>
    /// Validation runs in order: profile readiness, recipient syntax, non-blank subject, then the
    /// attachment guard. All of it finishes before any network call. The trimmed recipient's parsed
    /// Address is what gets passed on, not the raw input.
    /// </summary>
    public async Task SendAsync(MailAccountProfile profile, EncryptedArchiveMessage message,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!profile.IsReady) throw new InvalidOperationException("Configure a mail account before sending.");
        if (!MailAddress.TryCreate(message.Recipient.Trim(), out var recipient))
            throw new InvalidOperationException("Enter a valid recipient email address.");
        if (string.IsNullOrWhiteSpace(message.Subject)) throw new InvalidOperationException("Enter a subject.");
        var attachment = MailAttachmentGuard.Validate(message.AttachmentPath);
        progress?.Report("Encrypted payload verified. Connecting to the mail provider…");

        switch (profile.Provider)
        {
            case MailProviderKind.GmailOAuth:
            {
                var token = await GetOAuthAccessAsync(profile, cancellationToken);
                progress?.Report("Sending through Gmail…");
                await SendGmailAsync(profile, recipient.Address, message, attachment, token, cancellationToken);
                break;
            }
            case MailProviderKind.MicrosoftOAuth:
            {
                var token = await GetOAuthAccessAsync(profile, cancellationToken);
                progress?.Report("Sending through Microsoft Graph…");
                await SendMicrosoftAsync(profile, recipient.Address, message, attachment, token, progress, cancellationToken);
                break;
            }
            case MailProviderKind.SmtpAppPassword:
                progress?.Report("Sending through the configured SMTP server…");
                await SendSmtpAsync(profile, recipient.Address, message, attachment, cancellationToken);
                break;
            default:
                throw new InvalidOperationException("Unsupported mail provider.");
        }
    }

    /// <summary>
    /// Refreshes the access token on every send. When the provider returns a rotated refresh token,
    /// it is protected and saved right away, so the profile is updated before the new access token
    /// is used.
    /// </summary>
    private async Task<string> GetOAuthAccessAsync(MailAccountProfile profile, CancellationToken cancellationToken)
    {
        var token = await OAuthMailConnector.RefreshAccessTokenAsync(profile, cancellationToken);
        if (!string.IsNullOrWhiteSpace(token.RotatedRefreshToken))
        {
            profile.ProtectedRefreshToken = LocalSecretProtector.Protect(token.RotatedRefreshToken);
            _store.Save(profile);
        }
        return token.AccessToken;
    }

    /// <summary>
    /// Gmail's send endpoint takes the whole RFC 822 message as base64url without padding. That is
    /// why '=' is trimmed and '+' and '/' become '-' and '_'.
    /// </summary>
    private static async Task SendGmailAsync(MailAccountProfile profile, string recipient,
        EncryptedArchiveMessage message, EncryptedAttachmentInfo attachment, string accessToken,
        CancellationToken cancellationToken)
    {
        var mime = BuildMimeMessage(profile, recipient, message.Subject.Trim(), message.Body, attachment);
        var raw = Convert.ToBase64String(mime).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "https://gmail.googleapis.com/gmail/v1/users/me/messages/send");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent(new { raw });
        using var response = await Http.SendAsync(request, cancellationToken);
        await EnsureProviderSuccessAsync(response, "Gmail rejected the message.", cancellationToken);
    }

    /// <summary>
    /// A file under the simple limit goes inline in one sendMail call. A larger file takes four
    /// steps: create a draft without the attachment, open an upload session on it, PUT the file in
    /// ranged chunks, then send the draft. If any step fails, the finally block deletes the draft.
    /// </summary>
    private static async Task SendMicrosoftAsync(MailAccountProfile profile, string recipient,
        EncryptedArchiveMessage message, EncryptedAttachmentInfo attachment, string accessToken,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (attachment.Length < MicrosoftSimpleAttachmentLimit)
        {
            var body = BuildGraphMessage(recipient, message, attachment, includeAttachment: true);
            using var request = GraphRequest(HttpMethod.Post, "me/sendMail", accessToken, new { message = body, saveToSentItems = true });
            using var response = await Http.SendAsync(request, cancellationToken);
            await EnsureProviderSuccessAsync(response, "Microsoft Graph rejected the message.", cancellationToken);
            return;
        }

        progress?.Report("Creating a secure Outlook draft for the encrypted attachment…");
        // This stays null until the draft exists and becomes null again after a successful send. A
        // non-null value in finally therefore means a draft was left half-built.
        string? draftId = null;
        try
        {
            var draft = BuildGraphMessage(recipient, message, attachment, includeAttachment: false);
            using (var createRequest = GraphRequest(HttpMethod.Post, "me/messages", accessToken, draft))
            using (var createResponse = await Http.SendAsync(createRequest, cancellationToken))
            {
                using var document = await ReadGraphDocumentAsync(
                    createResponse,
                    "Microsoft Graph could not create the draft.",
                    cancellationToken);
                draftId = RequiredGraphString(document.RootElement, "id", "Microsoft Graph did not return a draft ID.");
            }

            // The property names here are serialized exactly as written, since JsonContent passes
            // no naming policy.
            var uploadMetadata = new
            {
                AttachmentItem = new
                {
                    attachmentType = "file",
                    name = attachment.FileName,
                    size = attachment.Length
                }
            };
            string uploadUrl;
            using (var createRequest = GraphRequest(HttpMethod.Post,
                       "me/messages/" + Uri.EscapeDataString(draftId) + "/attachments/createUploadSession", accessToken,
                       uploadMetadata))
            using (var createResponse = await Http.SendAsync(createRequest, cancellationToken))
            {
                using var document = await ReadGraphDocumentAsync(
                    createResponse,
                    "Microsoft Graph could not create the attachment upload.",
                    cancellationToken);
                uploadUrl = RequiredGraphString(document.RootElement, "uploadUrl", "Microsoft Graph did not return an attachment upload URL.");
            }

            await using var file = new FileStream(attachment.FullPath, FileMode.Open, FileAccess.Read,
                FileShare.Read, GraphChunkBytes, useAsync: true);
            // A single buffer is reused for every chunk. That works because each PUT completes
            // before the next read overwrites it.
            var buffer = new byte[GraphChunkBytes];
            long offset = 0;
            // For a 10,000,000-byte file the ranges are 0–3,932,159, 3,932,160–7,864,319 and
            // 7,864,320–9,999,999, and progress reports 39%, 78% and 100%.
            while (offset < attachment.Length)
            {
                var wanted = (int)Math.Min(buffer.Length, attachment.Length - offset);
                int read = 0;
                // ReadAsync may return fewer bytes than asked, so this loop keeps reading until
                // the chunk is full. A zero-byte read before then means the file is shorter than
                // the validated Length.
                while (read < wanted)
                {
                    var count = await file.ReadAsync(buffer.AsMemory(read, wanted - read), cancellationToken);
                    if (count == 0) throw new EndOfStreamException("The attachment changed while it was being sent.");
                    read += count;
                }
                using var content = new ByteArrayContent(buffer, 0, read);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Content-Range is inclusive, so the last byte is offset + read − 1 and the total
                // is the full file length.
                content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + read - 1, attachment.Length);
                using var putRequest = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = content };
                using var putResponse = await Http.SendAsync(putRequest, cancellationToken);
                await EnsureProviderSuccessAsync(putResponse, "Microsoft Graph rejected an attachment chunk.", cancellationToken);
                offset += read;
                progress?.Report($"Uploading encrypted attachment… {offset * 100L / attachment.Length}%");
            }

            using var sendRequest = GraphRequest(HttpMethod.Post, "me/messages/" + Uri.EscapeDataString(draftId) + "/send", accessToken, null);
            using var sendResponse = await Http.SendAsync(sendRequest, cancellationToken);
            await EnsureProviderSuccessAsync(sendResponse, "Microsoft Graph could not send the completed draft.", cancellationToken);
            // Clearing the ID here is what stops finally from deleting a draft that has already
            // been sent.
            draftId = null;
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(draftId))
            {
                try
                {
                    using var delete = GraphRequest(HttpMethod.Delete,
                        "me/messages/" + Uri.EscapeDataString(draftId), accessToken, null);
                    // CancellationToken.None lets the cleanup still run when the send itself was
                    // cancelled.
                    using var _ = await Http.SendAsync(delete, CancellationToken.None);
                }
                catch
                {
                    // Keep the original delivery outcome. An orphaned draft remains in Drafts and never reaches the recipient.
                }
            }
        }
    }

    /// <summary>
    /// A profile without TLS is refused outright, and EnableSsl is always set below. A password
    /// that cannot be unprotected, or unprotects to blank, stops the send before any connection is
    /// made.
    /// </summary>
    private static async Task SendSmtpAsync(MailAccountProfile profile, string recipient,
        EncryptedArchiveMessage message, EncryptedAttachmentInfo attachment, CancellationToken cancellationToken)
    {
        if (!profile.SmtpUseTls)
            throw new InvalidOperationException("SMTP sending without TLS is blocked.");
        var password = LocalSecretProtector.Unprotect(profile.ProtectedSmtpAppPassword);
        if (string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException("The SMTP App Password cannot be opened on this Windows account. Configure the mailbox again.");

        using var mail = new MailMessage
        {
            From = new MailAddress(profile.SenderEmail, profile.SenderDisplayName, Encoding.UTF8),
            Subject = message.Subject.Trim(),
            SubjectEncoding = Encoding.UTF8,
            Body = message.Body ?? "",
            BodyEncoding = Encoding.UTF8,
            IsBodyHtml = false
        };
        mail.To.Add(recipient);
        mail.Attachments.Add(new Attachment(attachment.FullPath, "application/zip"));

        using var smtp = new SmtpClient(profile.SmtpHost, profile.SmtpPort)
        {
            DeliveryMethod = SmtpDeliveryMethod.Network,
            UseDefaultCredentials = false,
            Credentials = new System.Net.NetworkCredential(profile.SmtpUsername, password),
            EnableSsl = true,
            Timeout = 120_000
        };
        await smtp.SendMailAsync(mail, cancellationToken);
    }

    /// <summary>
    /// Builds a multipart/mixed message with a plain-text part and a zip attachment. The whole file
    /// is read into memory and base64-encoded with line breaks. Display name and subject become RFC
    /// 2047 encoded-words, and the body and file are base64, before the text is converted to ASCII
    /// bytes.
    /// </summary>
    internal static byte[] BuildMimeMessage(MailAccountProfile profile, string recipient, string subject,
        string body, EncryptedAttachmentInfo attachment)
    {
        // Sixteen random bytes give a 32-character hex boundary.
        var boundary = "=_UpgradeRAR_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var fromName = HeaderBase64(profile.SenderDisplayName);
        var encodedSubject = HeaderBase64(subject);
        var encodedBody = Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? ""));
        // CR, LF and double quotes are removed or replaced before percent-encoding. The result
        // then fits the RFC 2231 filename*=UTF-8'' form used in both headers below.
        var encodedFileName = Uri.EscapeDataString(attachment.FileName.Replace("\r", "").Replace("\n", "").Replace("\"", "'"));
        var fileBytes = File.ReadAllBytes(attachment.FullPath);
        var encodedFile = Convert.ToBase64String(fileBytes, Base64FormattingOptions.InsertLineBreaks);

        var sb = new StringBuilder()
            .Append("From: ").Append(fromName).Append(" <").Append(profile.SenderEmail).Append(">\r\n")
            .Append("To: ").Append(recipient).Append("\r\n")
            .Append("Subject: ").Append(encodedSubject).Append("\r\n")
            .Append("Date: ").Append(DateTimeOffset.Now.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n")
            .Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append("@upgraderar.local>\r\n")
            .Append("MIME-Version: 1.0\r\n")
            .Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n")
            .Append("--").Append(boundary).Append("\r\n")
            .Append("Content-Type: text/plain; charset=utf-8\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(encodedBody).Append("\r\n")
            .Append("--").Append(boundary).Append("\r\n")
            .Append("Content-Type: application/zip; name*=UTF-8''").Append(encodedFileName).Append("\r\n")
            .Append("Content-Disposition: attachment; filename*=UTF-8''").Append(encodedFileName).Append("\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(encodedFile).Append("\r\n")
            .Append("--").Append(boundary).Append("--\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    private static object BuildGraphMessage(string recipient, EncryptedArchiveMessage message,
        EncryptedAttachmentInfo attachment, bool includeAttachment)
    {
        var graph = new Dictionary<string, object?>
        {
            ["subject"] = message.Subject.Trim(),
            ["body"] = new { contentType = "Text", content = message.Body ?? "" },
            ["toRecipients"] = new[] { new { emailAddress = new { address = recipient } } }
        };
        if (includeAttachment)
        {
            graph["attachments"] = new[]
            {
                new Dictionary<string, object?>
                {
                    ["@odata.type"] = "#microsoft.graph.fileAttachment",
                    ["name"] = attachment.FileName,
                    ["contentType"] = "application/zip",
                    ["contentBytes"] = Convert.ToBase64String(File.ReadAllBytes(attachment.FullPath))
                }
            };
        }
        return graph;
    }

    /// <summary>
    /// Relative paths are appended to the Graph v1.0 root. A null body leaves the request without
    /// content, as the send and delete calls need.
    /// </summary>
    private static HttpRequestMessage GraphRequest(HttpMethod method, string relativePath, string accessToken, object? body)
    {
        var request = new HttpRequestMessage(method, "https://graph.microsoft.com/v1.0/" + relativePath);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body != null) request.Content = JsonContent(body);
        return request;
    }

    private static StringContent JsonContent(object value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// The fallback text always leads the exception message, and the provider's detail is appended
    /// only when one could be read.
    /// </summary>
    private static async Task EnsureProviderSuccessAsync(HttpResponseMessage response, string fallback,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var detail = await ReadProviderErrorAsync(response, cancellationToken);
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail) ? fallback : fallback + " " + detail);
    }

    /// <summary>
    /// On success the caller owns the returned document and must dispose it. Any non-JSON body is
    /// swallowed during parsing. A successful status with an unparseable body still throws the
    /// fallback, because a required field would be missing.
    /// </summary>
    private static async Task<JsonDocument> ReadGraphDocumentAsync(HttpResponseMessage response, string fallback,
        CancellationToken cancellationToken)
    {
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        JsonDocument? document = null;
        try
        {
            document = JsonDocument.Parse(bytes);
        }
        catch
        {
            // Graph normally returns JSON. Treat an exceptional non-JSON body as an error only when the HTTP status failed.
        }
        if (response.IsSuccessStatusCode && document != null) return document;
        var detail = document == null ? null : ReadGraphError(document.RootElement);
        document?.Dispose();
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail) ? fallback : fallback + " " + detail);
    }

    /// <summary>
    /// Tries the Graph or Google "error" shape first, then the OAuth "error_description" string.
    /// Any read or parse failure yields null, so the caller falls back to its fixed message.
    /// </summary>
    private static async Task<string?> ReadProviderErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            using var doc = JsonDocument.Parse(bytes);
            var error = ReadGraphError(doc.RootElement);
            if (!string.IsNullOrWhiteSpace(error)) return Limit(error);
            if (doc.RootElement.TryGetProperty("error_description", out var description) &&
                description.ValueKind == JsonValueKind.String)
                return Limit(description.GetString());
        }
        catch
        {
            // Return the fallback message below.
        }
        return null;
    }

    /// <summary>
    /// An object error such as {"code":"A","message":"B"} becomes "A: B". With only one of the two
    /// present, just that value is returned. With neither, the empty string is returned, which
    /// callers treat as no detail.
    /// </summary>
    private static string? ReadGraphError(JsonElement root)
    {
        if (!root.TryGetProperty("error", out var error)) return null;
        if (error.ValueKind == JsonValueKind.String) return error.GetString();
        if (error.ValueKind != JsonValueKind.Object) return null;
        var code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        return string.Join(": ", new[] { code, message }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Throws the given message when the property is missing, is not a string, or is blank.
    /// </summary>
    private static string RequiredGraphString(JsonElement element, string name, string error)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidOperationException(error);
        return value.GetString()!;
    }

    /// <summary>
    /// Wraps UTF-8 bytes as an RFC 2047 B-encoded word, so "Hi" becomes "=?utf-8?B?SGk=?=". Null is
    /// encoded as an empty string.
    /// </summary>
    private static string HeaderBase64(string value) =>
        "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")) + "?=";

    /// <summary>
    /// Drops control characters except CR, LF and tab, then keeps at most the first 500 characters,
    /// so provider text cannot bloat or garble the exception message.
    /// </summary>
    private static string? Limit(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var sanitized = new string(value.Where(character => !char.IsControl(character) || character is '\r' or '\n' or '\t').ToArray());
        return sanitized.Length <= 500 ? sanitized : sanitized[..500];
    }
}
