using System.Net.Http;
using System.Text.Json;

namespace UpgradeRAR;

/// <summary>
/// Carries the refresh token in plain form; the dialog protects it before storing.
/// </summary>
internal sealed record OAuthConnectionResult(string Email, string DisplayName, string RefreshToken);
/// <summary>
/// RotatedRefreshToken is non-null only when the provider issued a new refresh token.
/// </summary>
internal sealed record OAuthAccessResult(string AccessToken, string? RotatedRefreshToken);
