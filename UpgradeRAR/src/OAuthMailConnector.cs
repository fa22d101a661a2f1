/*
 * Runs the browser sign-in for Gmail or Microsoft and later trades the stored refresh token for
 * access tokens. ConnectAsync picks a loopback port, builds a PKCE verifier, challenge and random
 * state, opens the authorize page, waits on an HttpListener for one redirect, checks the state and
 * posts the code to the token endpoint. The account's identity then comes from the Google ID token
 * payload or from a Microsoft Graph request made with the new access token.
 * RefreshAccessTokenAsync unprotects the saved token and posts a refresh grant; both paths share
 * PostTokenAsync and one HttpClient with a 60-second request timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UpgradeRAR;

internal sealed record OAuthConnectionResult(string Email, string DisplayName, string RefreshToken);
internal sealed record OAuthAccessResult(string AccessToken, string? RotatedRefreshToken);

/// <summary>
/// Signs in through the system browser with a loopback redirect and PKCE (S256); public clients
/// only, so no client secret is sent.
/// </summary>
internal static class OAuthMailConnector
{
    private const string GoogleAuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string GoogleTokenUrl = "https://oauth2.googleapis.com/token";
    private const string GoogleScopes = "openid email profile https://www.googleapis.com/auth/gmail.send";
    private const string MicrosoftScopes = "offline_access User.Read Mail.Send Mail.ReadWrite";
    /// <summary>
    /// Bounds the wait for the browser redirect; when exceeded ConnectAsync throws
    /// OperationCanceledException, which the dialog reports as a timeout.
    /// </summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static async Task<OAuthConnectionResult> ConnectAsync(MailProviderKind provider, string clientId, string tenant)
    {
        bool google = provider == MailProviderKind.GmailOAuth;
        // SMTP profiles never reach the OAuth flow.
        if (!google && provider != MailProviderKind.MicrosoftOAuth)
            throw new InvalidOperationException("This provider does not use OAuth.");
        int port = FreeLoopbackPort();
        // The listener registers both host names, so either redirect form is served; the same
        // string must be sent again in the code exchange.
        string redirectUri = google ? $"http://127.0.0.1:{port}/" : $"http://localhost:{port}/";
        // 32 random bytes encode to 43 base64url characters, and the SHA-256 challenge of those
        // characters is also 43 characters.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 random bytes give a 22-character state that the redirect must echo back.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));
        string authorizeUrl = (google ? GoogleAuthorizeUrl : MicrosoftUrl(tenant, "authorize")) + "?" + Form(
            ("client_id", clientId),
            ("response_type", "code"),
            ("redirect_uri", redirectUri),
            ("scope", google ? GoogleScopes : MicrosoftScopes),
            ("code_challenge", challenge),
            ("code_challenge_method", "S256"),
            ("state", state),
            google ? ("access_type", "offline") : ("response_mode", "query"),
            ("prompt", google ? "consent" : "select_account"));

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Shell execution opens the URL in the default browser.
        Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

        using var timeout = new CancellationTokenSource(SignInTimeout);
        var contextTask = listener.GetContextAsync();
        // Task.Delay ends only when the timeout token is cancelled, so WhenAny returning it means
        // no redirect arrived in time. Only the first request to the listener is read.
        if (await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, timeout.Token)) != contextTask)
            throw new OperationCanceledException("The sign-in timed out.");
        var context = await contextTask;
        var query = System.Web.HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
        // Accepted only when the echoed state matches exactly and a code is present.
        bool accepted = query["state"] == state && !string.IsNullOrEmpty(query["code"]);
        // The browser gets an answer page before any error is thrown.
        var page = Encoding.UTF8.GetBytes(accepted
            ? "<html><body>Upgrade RAR is connected. You can close this window.</body></html>"
            : "<html><body>The sign-in was not completed. You can close this window.</body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        context.Response.Close();
        // A provider-reported error takes precedence over the state mismatch message.
        if (!string.IsNullOrEmpty(query["error"]))
            throw new InvalidOperationException("The sign-in was refused: " + (query["error_description"] ?? query["error"]));
        if (!accepted) throw new InvalidOperationException("The sign-in answer did not match this request.");

        // The verifier proves this process made the original request; no client secret is sent.
        using var tokens = await PostTokenAsync(google ? GoogleTokenUrl : MicrosoftUrl(tenant, "token"),
        [
            ("client_id", clientId),
            ("grant_type", "authorization_code"),
            ("code", query["code"]!),
            ("redirect_uri", redirectUri),
            ("code_verifier", verifier)
        ], CancellationToken.None);
        var root = tokens.RootElement;
        string refreshToken = Text(root, "refresh_token") ?? throw new InvalidOperationException("The provider did not return a refresh token.");
        if (google)
        {
            var idToken = Text(root, "id_token") ?? throw new InvalidOperationException("Google did not return an ID token.");
            // Decodes only the middle segment of the ID token and reads its claims as JSON.
            using var claims = JsonDocument.Parse(FromBase64Url(idToken.Split('.')[1]));
            string email = Text(claims.RootElement, "email") ?? throw new InvalidOperationException("Google did not return the account email.");
            return new OAuthConnectionResult(email, Text(claims.RootElement, "name") ?? email, refreshToken);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Text(root, "access_token"));
        using var response = await Http.SendAsync(request);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Microsoft Graph did not return the signed-in account.");
        using var me = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
        // Uses userPrincipalName when Graph returns no string mail value.
        string address = Text(me.RootElement, "mail") ?? Text(me.RootElement, "userPrincipalName")
            ?? throw new InvalidOperationException("Microsoft Graph did not return the account email.");
        return new OAuthConnectionResult(address, Text(me.RootElement, "displayName") ?? address, refreshToken);
    }

    public static async Task<OAuthAccessResult> RefreshAccessTokenAsync(MailAccountProfile profile, CancellationToken cancellationToken)
    {
        // A token that cannot be unprotected comes back blank and is reported as needing a new
        // connection.
        var refreshToken = LocalSecretProtector.Unprotect(profile.ProtectedRefreshToken);
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new InvalidOperationException("The saved mail sign-in cannot be opened on this Windows account. Connect the mailbox again.");
        bool google = profile.Provider == MailProviderKind.GmailOAuth;
        var fields = new List<(string, string)>
        {
            ("client_id", profile.OAuthClientId ?? ""),
            ("grant_type", "refresh_token"),
            ("refresh_token", refreshToken)
        };
        // Only Microsoft gets the scope list on refresh.
        if (!google) fields.Add(("scope", MicrosoftScopes));
        using var tokens = await PostTokenAsync(google ? GoogleTokenUrl : MicrosoftUrl(profile.OAuthTenant, "token"),
            fields, cancellationToken);
        var accessToken = Text(tokens.RootElement, "access_token")
            ?? throw new InvalidOperationException("The provider did not return an access token.");
        var rotated = Text(tokens.RootElement, "refresh_token");
        // A refresh token is reported only when one was returned and differs from the stored one;
        // null means keep the saved token.
        return new OAuthAccessResult(accessToken, rotated != null && rotated != refreshToken ? rotated : null);
    }

    /// <summary>
    /// On success the caller owns and must dispose the returned document; on failure it is disposed
    /// here and the provider's error_description, or else error, is added to the message.
    /// </summary>
    private static async Task<JsonDocument> PostTokenAsync(string url, IEnumerable<(string Key, string Value)> fields,
        CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Key, field.Value)));
        using var response = await Http.PostAsync(url, content, cancellationToken);
        var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken));
        if (response.IsSuccessStatusCode) return document;
        var detail = Text(document.RootElement, "error_description") ?? Text(document.RootElement, "error");
        document.Dispose();
        throw new InvalidOperationException("The mail provider refused the sign-in." + (detail is null ? "" : " " + detail));
    }

    /// <summary>
    /// Example: tenant null with endpoint "token" gives the common tenant's v2.0 token endpoint;
    /// other tenants are trimmed and escaped.
    /// </summary>
    private static string MicrosoftUrl(string? tenant, string endpoint) =>
        "https://login.microsoftonline.com/" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(tenant) ? "common" : tenant.Trim()) +
        "/oauth2/v2.0/" + endpoint;

    private static int FreeLoopbackPort()
    {
        // Port 0 lets the system choose a free loopback port, and the probe is stopped so the
        // HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Only values are escaped; keys are passed as written.
    /// </summary>
    private static string Form(params (string Key, string Value)[] fields) =>
        string.Join("&", fields.Select(field => field.Key + "=" + Uri.EscapeDataString(field.Value)));

    /// <summary>
    /// Returns null when the element is not an object, the property is missing, or its value is not
    /// a string.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Example: "ab+/cd==" becomes "ab-_cd".
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a 22-character value gets (4 - 2) % 4 = 2 equals signs, a
        // 24-character value gets none.
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }
}
