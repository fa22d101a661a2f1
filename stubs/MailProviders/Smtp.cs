// Stand-in SMTP server for the App Password route: STARTTLS, AUTH with one configured user, messages into the outbox.
using System.Buffers;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace MailProviders;

internal static class Smtp
{
    public static Task StartAsync(int port, string user, string password, X509Certificate2 certificate, Outbox outbox, CancellationToken stopping)
    {
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint
                .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                .Certificate(certificate)
                .AuthenticationRequired()
                .AllowUnsecureAuthentication(false))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        // Only the one configured name and password log in, whereas the real server checks each
        // account's own App Passwords.
        services.Add(new DelegatingUserAuthenticator((name, secret) => name == user && secret == password));
        services.Add(new DelegatingMailboxFilter((ISessionContext _, IMailbox to, IMailbox _) => !Outbox.Refused(to.User + "@" + to.Host)));
        services.Add(new Store(outbox));
        return new SmtpServer.SmtpServer(options, services).StartAsync(stopping);
    }

    private sealed class Store(Outbox outbox) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            outbox.Deliver(buffer.ToArray());
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
