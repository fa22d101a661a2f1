/*
 * Calls the access service for device verification, archive registration and access requests. The
 * four POST operations go through PostAsync, while the status query builds its own GET query
 * string. Both hand the response to ReadAsync, which reads the body as text before checking the
 * status, so a failure can carry the body's message field. Responses bind to the records declared
 * here through web JSON naming.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace UpgradeRAR;

internal sealed record VerificationChallenge(string ChallengeId, int ExpiresInSeconds);
/// <summary>
/// The DeviceToken returned here is the one that registration, request creation and status polling
/// send back along with the device ID.
/// </summary>
internal sealed record DeviceRegistration(string Email, string DisplayName, string DeviceToken);
internal sealed record ArchiveRegistration(string AccessRequestUrl);
internal sealed record AccessRequestReceipt(string RequestId, string RequestToken, string Status);
internal sealed record AccessRequestStatus(string Status, string? UnlockSecret);

/// <summary>
/// JSON over HTTP to the access service. A refused call throws InvalidOperationException with the
/// service's message.
/// </summary>
internal sealed class AccessClient
{
    /// <summary>
    /// A single static client serves every instance, so connections are reused; each request fails
    /// after 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so both the anonymous
    /// request bodies and these records map to camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Uri _apiBase;

    /// <summary>
    /// The trailing slash makes relative paths append to the base path. A base ending in /api turns
    /// "archives" into /api/archives, whereas without the slash "archives" would replace the api
    /// segment.
    /// </summary>
    public AccessClient(string apiBase) => _apiBase = new Uri(apiBase.Trim().TrimEnd('/') + "/", UriKind.Absolute);

    public Task<VerificationChallenge> StartVerificationAsync(string email, string displayName, string deviceId,
        CancellationToken cancellationToken) =>
        PostAsync<VerificationChallenge>("verification/start", new { email, displayName, deviceId }, cancellationToken);

    public Task<DeviceRegistration> VerifyDeviceAsync(string challengeId, string code, string deviceId,
        CancellationToken cancellationToken) =>
        PostAsync<DeviceRegistration>("verification/verify", new { challengeId, code, deviceId }, cancellationToken);

    public Task<ArchiveRegistration> RegisterArchiveAsync(string archiveId, string archiveName, string unlockSecret,
        string deviceId, string deviceToken, CancellationToken cancellationToken) =>
        PostAsync<ArchiveRegistration>("archives",
            new { archiveId, archiveName, unlockSecret, deviceId, deviceToken }, cancellationToken);

    public Task<AccessRequestReceipt> CreateRequestAsync(string archiveId, string message, string deviceId,
        string deviceToken, CancellationToken cancellationToken) =>
        PostAsync<AccessRequestReceipt>("requests", new { archiveId, message, deviceId, deviceToken }, cancellationToken);

    public async Task<AccessRequestStatus> GetRequestStatusAsync(string requestId, string requestToken, string deviceId,
        string deviceToken, CancellationToken cancellationToken)
    {
        // Each identifier and token is escaped on its own, so characters such as '&' or '=' in a
        // value cannot split the query.
        var path = "requests/" + Uri.EscapeDataString(requestId) +
                   "?requestToken=" + Uri.EscapeDataString(requestToken) +
                   "&deviceId=" + Uri.EscapeDataString(deviceId) +
                   "&deviceToken=" + Uri.EscapeDataString(deviceToken);
        using var response = await Http.GetAsync(new Uri(_apiBase, path), cancellationToken);
        return await ReadAsync<AccessRequestStatus>(response, cancellationToken);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(_apiBase, path), body, JsonOptions, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            try
            {
                using var document = JsonDocument.Parse(text);
                // A body that is not JSON raises JsonException, which is swallowed so that the
                // status-code message is used instead.
                if (document.RootElement.TryGetProperty("message", out var value)) message = value.GetString();
            }
            catch (JsonException) { }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                ? $"The access service refused the request ({(int)response.StatusCode})."
                : message);
        }
        // A body of JSON null deserializes to null and is reported as an empty answer rather than
        // returned.
        return JsonSerializer.Deserialize<T>(text, JsonOptions)
            ?? throw new InvalidOperationException("The access service returned an empty answer.");
    }
}
