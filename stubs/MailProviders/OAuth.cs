// Stand-in for the Google and Microsoft sign-in: authorization code with PKCE (S256), refresh tokens, bearer checks.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace MailProviders;

internal sealed record Grant(string Provider, string ClientId, string Scope, bool Offline, string RedirectUri, string Challenge, DateTime Expires);

internal sealed class OAuth
{
    // The one test user of each provider, approved without a prompt.
    public static readonly Dictionary<string, (string Email, string Name)> Users = new()
    {
        ["google"] = ("standin.user@gmail.com", "Stand-in Gmail User"),
        ["microsoft"] = ("standin.user@outlook.com", "Stand-in Outlook User")
    };

    private readonly ConcurrentDictionary<string, Grant> _codes = new(), _refreshTokens = new(), _accessTokens = new();

    public IResult Authorize(HttpRequest request, string provider)
    {
        var query = request.Query;
        string clientId = query["client_id"].ToString(), redirectUri = query["redirect_uri"].ToString();
        // Any Google client ID with the right suffix, and any GUID for Microsoft, counts as known
        // here; the real providers look the client up among registered apps.
        bool knownClient = provider == "google" ? clientId.EndsWith(".apps.googleusercontent.com") : Guid.TryParse(clientId, out _);
        // Like the real pages, a bad client or redirect address gets an error page, not a redirect.
        if (!knownClient) return Results.Text($"Error 400: invalid_client. The OAuth client '{clientId}' was not found.", statusCode: 400);
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
            return Results.Text("Error 400: redirect_uri_mismatch. Only loopback http redirect addresses are registered.", statusCode: 400);

        string scope = query["scope"].ToString(), challenge = query["code_challenge"].ToString();
        var scopes = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Any non-empty scope list passes and only the S256 method is taken, while the real
        // providers also refuse scopes they do not know and also accept the plain method.
        string? error = query["response_type"] != "code" ? "unsupported_response_type"
            : query["code_challenge_method"] != "S256" || challenge.Length != 43 ? "invalid_request"
            : scopes.Length == 0 ? "invalid_scope"
            : null;
        var answer = new Dictionary<string, string?> { ["state"] = query["state"] };
        if (error != null) answer["error"] = error;
        else
        {
            string code = NewSecret();
            bool offline = provider == "google" ? query["access_type"] == "offline" : scopes.Contains("offline_access");
            _codes[code] = new Grant(provider, clientId, string.Join(' ', scopes), offline, redirectUri, challenge, DateTime.UtcNow.AddMinutes(10));
            answer["code"] = code;
        }
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
    }

    public async Task<IResult> TokenAsync(HttpRequest request, string provider)
    {
        if (!request.HasFormContentType) return Error(provider, "invalid_request", 900144, "The request body must be form-encoded.");
        var form = await request.ReadFormAsync();
        string clientId = form["client_id"].ToString();
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                if (!_codes.TryRemove(form["code"].ToString(), out var grant) || grant.Provider != provider || grant.Expires < DateTime.UtcNow ||
                    grant.ClientId != clientId || grant.RedirectUri != form["redirect_uri"].ToString())
                    return Error(provider, "invalid_grant", 70000, "The authorization code is invalid, used or expired, or was issued for another client or redirect_uri.");
                var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
                if (Base64Url(SHA256.HashData(verifier)) != grant.Challenge)
                    return Error(provider, "invalid_grant", 501481, "The code_verifier does not match the code_challenge of the authorization request.");
                return Issue(grant, newRefreshToken: grant.Offline);
            case "refresh_token":
                string refreshToken = form["refresh_token"].ToString();
                if (!_refreshTokens.TryGetValue(refreshToken, out var owner) || owner.Provider != provider || owner.ClientId != clientId)
                    return Error(provider, "invalid_grant", 70000, "The refresh token has expired or been revoked.");
                // Microsoft rotates: each refresh gives a new refresh token and retires the old one. Google keeps the old one.
                bool rotate = provider == "microsoft";
                if (rotate) _refreshTokens.TryRemove(refreshToken, out _);
                return Issue(owner, newRefreshToken: rotate);
            default:
                return Error(provider, "unsupported_grant_type", 70003, "The grant type is not supported.");
        }
    }

    // 0 when the bearer token is valid for the provider and carries the scope, else 401 or 403.
    public int Check(HttpRequest request, string provider, string scope)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ||
            !_accessTokens.TryGetValue(header[7..].Trim(), out var token) || token.Provider != provider || token.Expires < DateTime.UtcNow)
            return 401;
        return token.Scope.Split(' ').Contains(scope) ? 0 : 403;
    }

    private IResult Issue(Grant grant, bool newRefreshToken)
    {
        string accessToken = NewSecret();
        _accessTokens[accessToken] = grant with { Expires = DateTime.UtcNow.AddHours(1) };
        var answer = new Dictionary<string, object>
        {
            ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = 3599, ["scope"] = grant.Scope
        };
        if (newRefreshToken)
        {
            string refreshToken = NewSecret();
            // A refresh token here never expires and only a Microsoft refresh retires it; the real
            // providers also let refresh tokens lapse or be revoked.
            _refreshTokens[refreshToken] = grant with { Expires = DateTime.MaxValue };
            answer["refresh_token"] = refreshToken;
        }
        var scopes = grant.Scope.Split(' ');
        if (scopes.Contains("openid")) answer["id_token"] = IdToken(grant, scopes);
        return Results.Json(answer);
    }

    // An unsigned JWT (alg "none") with the claims that the granted scopes allow.
    private static string IdToken(Grant grant, string[] scopes)
    {
        var user = Users[grant.Provider];
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object>
        {
            ["iss"] = grant.Provider == "google" ? "https://accounts.google.com" : "https://login.microsoftonline.com/common/v2.0",
            ["aud"] = grant.ClientId, ["sub"] = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(user.Email)))[..21], ["iat"] = now, ["exp"] = now + 3600
        };
        if (scopes.Contains("email")) { claims["email"] = user.Email; claims["email_verified"] = true; }
        if (scopes.Contains("profile")) claims["name"] = user.Name;
        return Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" })) + "." +
               Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";
    }

    private static IResult Error(string provider, string error, int code, string description) =>
        provider == "google"
            ? Results.Json(new { error, error_description = description }, statusCode: 400)
            : Results.Json(new Dictionary<string, object>
            {
                ["error"] = error, ["error_description"] = $"AADSTS{code}: {description}", ["error_codes"] = new[] { code },
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'"), ["trace_id"] = Guid.NewGuid(), ["correlation_id"] = Guid.NewGuid()
            }, statusCode: 400);

    private static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
