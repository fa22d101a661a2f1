// Stand-in mailbox store: every delivered message goes to its own outbox folder, as raw .eml plus each attachment's decoded bytes.
using System.Text.Json.Nodes;
using MimeKit;

namespace MailProviders;

internal sealed class Outbox(string state)
{
    public string Folder { get; } = Path.Combine(state, "outbox");
    public string Drafts { get; } = Path.Combine(state, "drafts");

    // Any recipient whose local part is "fail" is refused, so tests can see a provider's refusal.
    public static bool Refused(string address) => address.Split('@')[0].Equals("fail", StringComparison.OrdinalIgnoreCase);

    public string Deliver(byte[] raw)
    {
        var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N")[..12];
        var folder = Path.Combine(Folder, id);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "message.eml"), raw);
        var message = MimeMessage.Load(new MemoryStream(raw));
        foreach (var part in message.Attachments.OfType<MimePart>())
        {
            using var file = File.Create(Path.Combine(folder, Path.GetFileName(part.FileName ?? "attachment.bin")));
            part.Content?.DecodeTo(file);
        }
        Console.WriteLine($"Delivered to {message.To}: \"{message.Subject}\" -> {folder}");
        return id;
    }

    // The MIME form of a Graph message, so that Graph deliveries are kept like the others.
    public static byte[] Compose((string Email, string Name) from, JsonObject graph, IEnumerable<(string Name, byte[] Data)> attachments)
    {
        var message = new MimeMessage { Subject = (string?)graph["subject"] ?? "" };
        message.From.Add(new MailboxAddress(from.Name, from.Email));
        foreach (var to in graph["toRecipients"]?.AsArray() ?? [])
            message.To.Add(new MailboxAddress((string?)to?["emailAddress"]?["name"], (string)to!["emailAddress"]!["address"]!));
        var content = (string?)graph["body"]?["content"] ?? "";
        var body = string.Equals((string?)graph["body"]?["contentType"], "html", StringComparison.OrdinalIgnoreCase)
            ? new BodyBuilder { HtmlBody = content }
            : new BodyBuilder { TextBody = content };
        foreach (var (name, data) in attachments) body.Attachments.Add(name, data);
        message.Body = body.ToMessageBody();
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        return stream.ToArray();
    }
}
