/*
 * Checks the login service against one canned HTTP reply per test. Each test builds an AuthService
 * over an HttpClient whose handler always returns one status and body. It then asserts either the
 * parsed tokens and the recorded request, or the message of the AuthException. Server error
 * descriptions are passed on as they are or mapped to fixed texts, and a non-JSON failure falls
 * back to a generic text with the status code.
 */
using System.Net;
using rennevex.Pos.Core.Auth;
using Xunit;

namespace rennevex.Pos.Tests;

public class AuthTests
{
    /// <summary>
    /// Each call gets a fresh handler, so Url and Form on the passed Reply belong to this test's
    /// single request.
    /// </summary>
    static AuthService Auth(Reply reply) => new(new HttpClient(reply));

    [Fact]
    public async Task Login_PostsPasswordGrant_ReturnsTokens()
    {
        var reply = new Reply(HttpStatusCode.OK, """{"access_token":"a1","refresh_token":"r1","expires_in":600}""");

        var t = await Auth(reply).LoginAsync("http://127.0.0.1:5081/", "kassir", "p@ss");

        Assert.Equal(new AuthTokens("a1", "r1", 600), t);
        // The base URL here ends with a slash, and the token path is still joined without doubling
        // it.
        Assert.Equal("http://127.0.0.1:5081/connect/token", reply.Url!.ToString());
        // The body is form-encoded, so the @ in the password travels as %40.
        Assert.Contains("grant_type=password&username=kassir&password=p%40ss", reply.Form);
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"invalid_grant","error_description":"Неверный логин или пароль"}""", "Неверный логин или пароль")]
    [InlineData(HttpStatusCode.BadGateway, "<html>502</html>", "Вход не удался (502)")]
    public async Task Login_ErrorText(HttpStatusCode code, string body, string message)
    {
        var ex = await Assert.ThrowsAsync<AuthException>(() => Auth(new Reply(code, body)).LoginAsync("http://127.0.0.1:5081", "u", "p"));

        Assert.Equal(message, ex.Message);
    }

    [Theory]
    [InlineData("pin_locked: 5 попыток", "Слишком много неверных попыток. Вход по PIN временно заблокирован — войдите по паролю.")]
    [InlineData("pin_invalid", "Неверный PIN.")]
    [InlineData("pin_not_assigned", "Этот кассир не привязан к этой кассе. Обратитесь к администратору.")]
    [InlineData("Касса не найдена", "Касса не найдена")]
    [InlineData(null, "Вход по PIN не удался.")]
    public async Task PinLogin_ErrorMapping(string? description, string message)
    {
        // A null description sends an empty JSON object, which must give the generic PIN failure
        // text. A description that matches no known code, such as the one about the till, is shown
        // unchanged.
        var body = description is null ? "{}" : $$"""{"error":"invalid_grant","error_description":"{{description}}"}""";

        var ex = await Assert.ThrowsAsync<AuthException>(() =>
            Auth(new Reply(HttpStatusCode.BadRequest, body)).PinLoginAsync("http://127.0.0.1:5081", Guid.NewGuid(), "1234"));

        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public async Task Refresh_FailureMeansSessionExpired()
    {
        var ex = await Assert.ThrowsAsync<AuthException>(() =>
            Auth(new Reply(HttpStatusCode.BadRequest, """{"error":"invalid_grant","error_description":"revoked"}""")).RefreshAsync("http://127.0.0.1:5081", "r1"));

        // The server's description is not shown: any failed refresh turns into the session-expired
        // text.
        Assert.Equal("Сессия истекла — войдите снова.", ex.Message);
    }
}
