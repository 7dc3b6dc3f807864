using System.Net.Http.Headers;

namespace rennevex.Pos.Services;

/// <summary>
/// Подставляет Bearer-токен в каждый запрос и <b>ведёт сессию</b>: на 401 один (и только один
/// за попытку) обновляет токен по refresh и повторяет запрос с новым. Без этого устаревший
/// access-токен ронял синхронизацию/фоновую печать на любом плановом вызове после TTL —
/// на кассе без перезапуска. При провале обновления (refresh-токен отозван/просрочен) 401
/// возвращается наверх как есть.
///
/// Повтор запроса требует, чтобы тело ЗАРАНЕЕ было в памяти (LoadIntoBufferAsync): потоковый
/// content второй раз не прочитать.
/// </summary>
internal sealed class AuthHeaderHandler : DelegatingHandler
{
    private readonly Func<string?> _token;
    private readonly Func<string?, Task<bool>> _refresh;

    public AuthHeaderHandler(Func<string?> token, Func<string?, Task<bool>> refresh, HttpMessageHandler inner)
        : base(inner)
    {
        _token = token;
        _refresh = refresh;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The token is captured before sending so the refresh can tell whether it is still the one
        // that failed.
        var firstToken = _token();
        if (!string.IsNullOrEmpty(firstToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", firstToken);

        if (request.Content is not null)
            await request.Content.LoadIntoBufferAsync(); // иначе повтор после 401 не отправит тело

        var response = await base.SendAsync(request, ct);
        // Requests sent without a token are never refreshed or retried.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || string.IsNullOrEmpty(firstToken))
            return response;

        if (!await _refresh(firstToken))
            return response;

        // A request message can be sent only once, so a new message is built; it reuses the
        // buffered content and copies the headers.
        response.Dispose();
        var retry = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Content = request.Content,
            Version = request.Version,
        };
        foreach (var h in request.Headers)
            retry.Headers.TryAddWithoutValidation(h.Key, h.Value);
        // Повтор — с обновлённым токеном.
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token());

        // The retry's response is returned as it is, even if it is another 401, so there is never
        // more than one retry.
        return await base.SendAsync(retry, ct);
    }
}
