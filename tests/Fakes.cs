/*
 * Test doubles for the server API, the scale's serial port and the auth HTTP handler. FakeApi
 * records each sync cursor and sale batch it gets and answers through replaceable delegates.
 * FakePort turns each written byte into queued reply bytes that ReadByte hands back. Reply returns
 * one fixed response and keeps the last request's URL and body for assertions.
 */
using System.Net;
using System.Text;
using Refit;
using rennevex.Pos.Core.Hardware;
using rennevex.Pos.Core.Sync;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Tests;

/// <summary>Сервер в тесте: отвечает на синхронизацию и приём продаж, остальное не нужно.</summary>
sealed class FakeApi : IServerApi
{
    /// <summary>
    /// Every since value passed to SyncAsync, in call order, including null.
    /// </summary>
    public List<DateTime?> SyncSince { get; } = new();
    public List<PosSaleBatchDto> Batches { get; } = new();
    /// <summary>
    /// By default, sync answers with an empty package stamped with the current UTC time. Tests
    /// replace this delegate to feed data.
    /// </summary>
    public Func<PosSyncResponse> OnSync { get; set; } = () => Sync(DateTime.UtcNow);
    /// <summary>
    /// By default, every sale in the batch is accepted and none fails.
    /// </summary>
    public Func<PosSaleBatchDto, PosSaleBatchResponse> OnSales { get; set; } = b => Answer(b, b.Sales.Select(s => s.ClientSaleId), []);

    /// <summary>
    /// Null lists become empty ones, so callers name only the parts a test needs. The full flag
    /// sets StocksFullSnapshot.
    /// </summary>
    public static PosSyncResponse Sync(DateTime at, IReadOnlyList<ProductSyncDto>? products = null, IReadOnlyList<PriceSyncDto>? prices = null,
        IReadOnlyList<StockSyncDto>? stocks = null, bool full = false, IReadOnlyList<Guid>? deleted = null) => new()
    {
        ServerTime = at, Products = products ?? [], Prices = prices ?? [], Stocks = stocks ?? [],
        Counterparties = [], DeletedProductIds = deleted ?? [], StocksFullSnapshot = full,
    };

    /// <summary>
    /// Echoes the batch's idempotency key. Each accepted sale gets a fresh server id and the number
    /// "1", and each failed one the same error text.
    /// </summary>
    public static PosSaleBatchResponse Answer(PosSaleBatchDto b, IEnumerable<Guid> ok, IEnumerable<Guid> bad, bool replay = false) => new()
    {
        IdempotencyKey = b.IdempotencyKey, ReplayedFromCache = replay,
        Accepted = ok.Select(id => new PosSaleAcceptedDto { ClientSaleId = id, ServerSaleId = Guid.NewGuid(), ServerSaleNumber = "1" }).ToList(),
        Failed = bad.Select(id => new PosSaleFailedDto { ClientSaleId = id, Error = "нет остатка" }).ToList(),
    };

    public Task<PosSyncResponse> SyncAsync(DateTime? since, CancellationToken ct = default) { SyncSince.Add(since); return Task.FromResult(OnSync()); }
    public Task<PosSaleBatchResponse> AcceptSalesAsync(PosSaleBatchDto batch, CancellationToken ct = default) { Batches.Add(batch); return Task.FromResult(OnSales(batch)); }
    /// <summary>
    /// Endpoints other than sync and sale upload throw NotSupportedException, so a test that
    /// reaches one fails at once.
    /// </summary>
    public Task<PosVersionDto> VersionAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PosReturnLookupDto?> ReturnLookupAsync(string number, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<MeDto?> MeAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<QuickCreatedProductDto> QuickCreateProductAsync(QuickCreateProductBody body, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedDto<RetailPointDto>> RetailPointsAsync(int pageSize = 500, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PagedDto<MoneyAccountDto>> MoneyAccountsAsync(int pageSize = 200, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<List<ShiftAccountDto>> ShiftAccountsAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ApiResponse<CurrentShiftDto>> CurrentShiftAsync(Guid retailPointId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<OpenShiftResultDto> OpenShiftAsync(OpenShiftBody body, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<CloseShiftResultDto> CloseShiftAsync(Guid id, CloseShiftBody body, CancellationToken ct = default) => throw new NotSupportedException();
    public Task DrawerAsync(Guid id, DrawerBody body, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ShiftReportDto> ShiftReportAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>Порт весов в тесте: на каждый записанный байт кладёт ответ в приём; <c>stream</c> — непрерывная передача.</summary>
sealed class FakePort(Func<byte, byte[]?>? reply = null, string? stream = null, Exception? openError = null) : ISerialTransport
{
    /// <summary>
    /// Bytes waiting to be read, filled from reply answers or from the stream text.
    /// </summary>
    readonly Queue<byte> _rx = new();
    public List<byte> Written { get; } = new();
    public bool Disposed { get; private set; }

    /// <summary>
    /// Open fails only when an open error was supplied, so tests can cover a port that cannot be
    /// opened.
    /// </summary>
    public void Open() { if (openError != null) throw openError; }
    /// <summary>
    /// Drops pending reply bytes but keeps the Written record.
    /// </summary>
    public void DiscardBuffers() => _rx.Clear();
    public void Write(byte[] data, int offset, int count)
    {
        foreach (var b in data.Skip(offset).Take(count))
        {
            Written.Add(b);
            // Replies are queued byte by byte, so a multi-byte write collects the answer to each
            // byte in order.
            foreach (var r in reply?.Invoke(b) ?? []) _rx.Enqueue(r);
        }
    }
    /// <summary>
    /// The timeout is ignored. With nothing queued and no stream, -1 comes back at once. With a
    /// stream, the whole text is queued again whenever the queue runs dry, so reads never run out.
    /// </summary>
    public int ReadByte(int timeoutMs)
    {
        if (_rx.Count == 0 && stream != null) foreach (var b in Encoding.ASCII.GetBytes(stream)) _rx.Enqueue(b);
        return _rx.Count > 0 ? _rx.Dequeue() : -1;
    }
    public void Dispose() => Disposed = true;

    /// <summary>Весы MassaK: ENQ → ACK, DC1 → кадр SOH STX payload ETX EOT.</summary>
    public static FakePort MassaK(string payload) => new(b => b switch
    {
        0x05 => [0x06],
        0x11 => [0x01, 0x02, .. Encoding.ASCII.GetBytes(payload), 0x03, 0x04],
        _ => null,
    });
}

/// <summary>HTTP-ответ сервера авторизации в тесте; запоминает запрос.</summary>
sealed class Reply(HttpStatusCode code, string body) : HttpMessageHandler
{
    public Uri? Url { get; private set; }
    public string Form { get; private set; } = "";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Url = request.RequestUri;
        // Keeps the request body as text; the auth tests check the form they send through this.
        Form = await request.Content!.ReadAsStringAsync(ct);
        // Every call gets the same status and body.
        return new HttpResponseMessage(code) { Content = new StringContent(body) };
    }
}
