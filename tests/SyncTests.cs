/*
 * Tests SyncService against FakeApi. It checks that queued sales go out in one batch with a stable
 * idempotency key, that each sale's accept or fail answer is applied, and that a retry after a
 * lost reply takes the server's cached replay. It also checks that the catalog pull asks for
 * changes since the last sync.
 */
using rennevex.Pos.Core.Data;
using rennevex.Pos.Core.Sync;
using rennevex.Shared.Pos.V1;
using Xunit;

namespace rennevex.Pos.Tests;

public class SyncTests
{
    /// <summary>
    /// Builds a minimal cash sale with fresh ids; it is internal so StoreTests can reuse it.
    /// </summary>
    internal static PosSaleDto Sale() => new()
    {
        ClientSaleId = Guid.NewGuid(), OccurredAt = DateTime.UtcNow, Payment = PosSalePayment.Cash, PaidCash = 100m, PaidCard = 0m,
        Lines = [new PosSaleLineDto { ProductId = Guid.NewGuid(), Quantity = 1m, UnitPrice = 100m, Discount = 0m }],
    };

    [Fact]
    public async Task Push_MarksAcceptedSentFailedFailed_KeepsUnansweredPending()
    {
        using var store = PosStore.InMemory();
        var api = new FakeApi();
        var sales = Enumerable.Range(0, 3).Select(_ => Sale()).ToList();
        foreach (var s in sales) store.EnqueueSale(s);
        // The first sale is accepted, the second is failed, and the third gets no answer.
        api.OnSales = b => FakeApi.Answer(b, [sales[0].ClientSaleId], [sales[1].ClientSaleId]);

        var r = await new SyncService(store, api).PushSalesAsync();

        Assert.Equal((1, 1, "нет остатка"), (r.Accepted, r.Failed, r.Failures[0].Error));
        Assert.Equal([sales[2].ClientSaleId], store.PendingSales().Select(s => s.ClientSaleId));
        // The key computed from the reversed id list matches the key that was sent, which ties the
        // key to the set of sales.
        Assert.Equal(SyncService.StableBatchKey(sales.Select(s => s.ClientSaleId).Reverse()), api.Batches[0].IdempotencyKey);
    }

    [Fact]
    public async Task Push_RetryAfterLostReply_SendsSameKey_AndTakesReplay()
    {
        using var store = PosStore.InMemory();
        var api = new FakeApi { OnSales = _ => throw new HttpRequestException("обрыв") };
        store.EnqueueSale(Sale());
        store.EnqueueSale(Sale());
        var sync = new SyncService(store, api);

        // The failed push leaves both sales pending, so the retry sends the same sales under the
        // same key.
        await Assert.ThrowsAsync<HttpRequestException>(() => sync.PushSalesAsync());
        // The server now answers every sale as accepted and marks the reply as a replay.
        api.OnSales = b => FakeApi.Answer(b, b.Sales.Select(s => s.ClientSaleId), [], replay: true);
        var r = await sync.PushSalesAsync();
        var empty = await sync.PushSalesAsync();

        Assert.Equal(api.Batches[0].IdempotencyKey, api.Batches[1].IdempotencyKey);
        Assert.True(r.ReplayedFromCache);
        // Only two batches were recorded, so the push on an empty queue made no call.
        Assert.Equal((2, 0, 2), (r.Accepted, store.PendingCount(), api.Batches.Count));   // пустая очередь — без сервера
        Assert.Equal(0, empty.Accepted);
    }

    [Fact]
    public async Task Pull_AsksSinceLastSync()
    {
        using var store = PosStore.InMemory();
        var at = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var api = new FakeApi { OnSync = () => FakeApi.Sync(at, [StoreTests.Card(Guid.NewGuid(), "Хлеб")]) };
        var sync = new SyncService(store, api);

        // The first pull reports one product applied.
        Assert.Equal(1, await sync.PullCatalogAsync());
        await sync.PullCatalogAsync();

        // The first pull asks with no since-time, and the second asks from the payload time.
        Assert.Equal(new DateTime?[] { null, at }, api.SyncSince);
    }
}
