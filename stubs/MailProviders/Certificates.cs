// Stand-in certificate authority: makes (once, then reuses from the state folder) a CA and a server certificate for the providers' host names.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MailProviders;

internal static class Certificates
{
    private static readonly string[] HostNames =
    [
        "accounts.google.com", "oauth2.googleapis.com", "gmail.googleapis.com", "login.microsoftonline.com", "graph.microsoft.com", "localhost"
    ];

    public static string CaPath(string state) => Path.Combine(state, "ca.pem");

    /// <summary>
    /// Unlike the listed real hosts, whose certificates chain to public authorities, this server
    /// certificate chains only to the stub's own CA in ca.pem. Clients accept it only when that CA
    /// is trusted. Once both files exist, they are reused with no expiry check.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string state)
    {
        var serverPath = Path.Combine(state, "server.pfx");
        if (File.Exists(serverPath) && File.Exists(CaPath(state))) return X509CertificateLoader.LoadPkcs12FromFile(serverPath, null);
        Directory.CreateDirectory(state);
        var now = DateTimeOffset.UtcNow;

        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Mail providers stand-in CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + HostNames[0], key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in HostNames) names.AddDnsName(host);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var issued = request.Create(ca, now.AddDays(-1), now.AddDays(390), RandomNumberGenerator.GetBytes(16));
        using var server = issued.CopyWithPrivateKey(key);

        File.WriteAllBytes(serverPath, server.Export(X509ContentType.Pkcs12));
        File.WriteAllText(CaPath(state), ca.ExportCertificatePem() + "\n");
        return X509CertificateLoader.LoadPkcs12FromFile(serverPath, null);
    }
}
