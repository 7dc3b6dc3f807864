/*
 * Obtains and renews access tokens by posting form-encoded requests to the server's /connect/token
 * endpoint, with password, PIN or refresh-token grants. Each method builds its form, posts it, and
 * reads the body as text. On a non-success status it throws AuthException with a message taken
 * from the JSON error_description where possible; on success Parse turns the body into AuthTokens.
 * The HttpClient comes from the caller and is reused by every call.
 */
using System.Net.Http;
using System.Text.Json;

namespace rennevex.Pos.Core.Auth;

public record AuthTokens(string AccessToken, string RefreshToken, int ExpiresIn);

/// <summary>
/// OIDC resource-owner-password grant против сервера авторизации
/// (client <c>food-market-web</c>). PIN-вход — собственный grant <c>pin</c>.
/// </summary>
public sealed class AuthService
{
    private readonly HttpClient _http;

    public AuthService(HttpClient http) => _http = http;

    /// <summary>Вход по логину и паролю. Бросает <see cref="AuthException"/> с понятным текстом.</summary>
    public async Task<AuthTokens> LoginAsync(string serverUrl, string username, string password, CancellationToken ct = default)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["username"] = username,
            ["password"] = password,
            ["client_id"] = "food-market-web",
            // scope нужен, чтобы приложение получило api:* роли для /api/pos/*
            ["scope"] = "openid profile email roles api offline_access",
        });

        using var resp = await _http.PostAsync(serverUrl.TrimEnd('/') + "/connect/token", form, ct);
        // The body is read before the status check so that DescribeError can use it on failure.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new AuthException(DescribeError(body) ?? $"Вход не удался ({(int)resp.StatusCode})");

        return Parse(body);
    }

    /// <summary>
    /// Вход кассира по PIN — <c>POST /connect/token</c> с <c>grant_type=pin</c>
    /// и идентификатором кассы. Бросает <see cref="AuthException"/>.
    /// </summary>
    public async Task<AuthTokens> PinLoginAsync(
        string serverUrl, Guid retailPointId, string pin, CancellationToken ct = default)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "pin",
            ["retail_point_id"] = retailPointId.ToString(),
            ["pin"] = pin,
            ["client_id"] = "food-market-web",
            ["scope"] = "openid profile email roles api offline_access",
        });

        using var resp = await _http.PostAsync(serverUrl.TrimEnd('/') + "/connect/token", form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // An empty string stands in for a missing description so the StartsWith checks never
            // see null. Matching by prefix still catches a code when the server appends detail
            // after it.
            var msg = DescribeError(body) ?? "";
            if (msg.StartsWith("pin_locked"))
                throw new AuthException("Слишком много неверных попыток. Вход по PIN временно заблокирован — войдите по паролю.");
            if (msg.StartsWith("pin_invalid"))
                throw new AuthException("Неверный PIN.");
            if (msg.StartsWith("pin_not_assigned"))
                throw new AuthException("Этот кассир не привязан к этой кассе. Обратитесь к администратору.");
            // Any other description is shown to the user unchanged.
            throw new AuthException(string.IsNullOrEmpty(msg) ? "Вход по PIN не удался." : msg);
        }

        return Parse(body);
    }

    /// <summary>
    /// Обновление access-токена по refresh-токену. Бросает <see cref="AuthException"/>,
    /// если refresh устарел/отозван — тогда нужен повторный вход.
    /// </summary>
    public async Task<AuthTokens> RefreshAsync(string serverUrl, string refreshToken, CancellationToken ct = default)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = "food-market-web",
        });

        using var resp = await _http.PostAsync(serverUrl.TrimEnd('/') + "/connect/token", form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Every failing status, including server errors, is reported as an expired session, and
        // the body is ignored.
        if (!resp.IsSuccessStatusCode)
            throw new AuthException("Сессия истекла — войдите снова.");

        return Parse(body);
    }

    /// <summary>
    /// access_token is required, and GetProperty throws if it is absent. For example,
    /// {"access_token":"a"} yields ("a", "", 3600). JSON errors here reach the caller as they are,
    /// not as AuthException.
    /// </summary>
    private static AuthTokens Parse(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        return new AuthTokens(
            root.GetProperty("access_token").GetString()!,
            root.TryGetProperty("refresh_token", out var rt) ? rt.GetString()! : "",
            root.TryGetProperty("expires_in", out var exp) ? exp.GetInt32() : 3600);
    }

    /// <summary>
    /// Returns null if the body is not JSON or has no string error_description, because the catch
    /// also covers GetString on a non-string value.
    /// </summary>
    private static string? DescribeError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error_description", out var d) ? d.GetString() : null;
        }
        catch { return null; }
    }
}

public sealed class AuthException(string m) : Exception(m);
