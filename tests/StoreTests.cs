/*
 * Feeds sync payloads from FakeApi.Sync, built with the Card, Price and Stock helpers, into the
 * local store and checks the rules it applies. These rules cover price selection, stock deltas
 * against full snapshots, barcode normalising and lookup, name-search ranking and the outgoing
 * sale queue. Each test uses its own in-memory store.
 */
using rennevex.Pos.Core.Data;
using rennevex.Shared.Pos.V1;
using Xunit;

namespace rennevex.Pos.Tests;

public class StoreTests
{
    /// <summary>
    /// One fixed timestamp keeps the update and sync times exactly comparable.
    /// </summary>
    static readonly DateTime T0 = new(2025, 1, 10, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The helper is internal so that SyncTests can build catalog cards too.
    /// </summary>
    internal static ProductSyncDto Card(Guid id, string name, IReadOnlyList<string>? codes = null, int packaging = 1) => new()
    {
        Id = id, Name = name, Barcodes = codes ?? [], UnitCode = "796", Packaging = packaging, UpdatedAt = T0,
    };

    /// <summary>
    /// Each price gets a fresh price type id, and IsSystem is true unless stated.
    /// </summary>
    internal static PriceSyncDto Price(Guid id, decimal amount, DateTime at, bool system = true) => new()
    {
        ProductId = id, PriceTypeId = Guid.NewGuid(), IsSystem = system, Amount = amount, UpdatedAt = at,
    };

    static StockSyncDto Stock(Guid id, decimal q) => new() { ProductId = id, Quantity = q, AsOf = T0 };

    [Fact]
    public void ApplySync_PriceRules()
    {
        using var s = PosStore.InMemory();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        s.ApplySync(FakeApi.Sync(T0, [Card(a, "A"), Card(b, "B"), Card(c, "C")],
            [Price(a, 100m, T0), Price(a, 120m, T0.AddHours(1)), Price(a, 999m, T0.AddHours(2), system: false), Price(b, 50m, T0)]));

        // The newer price of 999 is ignored because it is not a system price.
        Assert.Equal(120m, s.GetProduct(a)!.Price);   // только системная, последняя по времени
        Assert.Equal(0m, s.GetProduct(c)!.Price);     // новая карточка без цены

        s.ApplySync(FakeApi.Sync(T0.AddDays(1), [Card(b, "B2")], [Price(c, 70m, T0)], deleted: [a]));

        Assert.Equal(50m, s.GetProduct(b)!.Price);    // карточка без цены хранит прежнюю
        Assert.Equal("B2", s.GetProduct(b)!.Name);
        Assert.Equal(70m, s.GetProduct(c)!.Price);    // цена без карточки
        Assert.True(s.GetProduct(a)!.IsArchived);     // удалённый — в архив
        // Only b and c are counted; the archived a is left out.
        Assert.Equal(2, s.ProductCount());
        // The last sync time is taken from the payload.
        Assert.Equal(T0.AddDays(1), s.LastSync());
    }

    [Fact]
    public void ApplySync_StockRules()
    {
        using var s = PosStore.InMemory();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        s.ApplySync(FakeApi.Sync(T0, [Card(a, "A"), Card(b, "B"), Card(c, "C")], stocks: [Stock(a, 5m), Stock(b, -3m), Stock(c, 2m)], full: true));
        // Only b has a negative stock.
        Assert.Equal(1, s.NegativeCount());

        s.ApplySync(FakeApi.Sync(T0, stocks: [Stock(a, 0m)]));             // дельта: ноль — удалить
        Assert.Null(s.GetStock(a));
        // A delta touches only the products it lists, so c keeps its stock.
        Assert.Equal(2m, s.GetStock(c));

        s.ApplySync(FakeApi.Sync(T0, stocks: [Stock(a, 0m)], full: true)); // снимок: прочее стёрто, ноль хранится
        Assert.Equal(0m, s.GetStock(a));
        Assert.Null(s.GetStock(b));
        Assert.Null(s.GetStock(c));
        // The snapshot wiped b's negative stock, so nothing is counted as negative.
        Assert.Equal(0, s.NegativeCount());
    }

    [Fact]
    public void Barcodes_NormalisedOnBothSides_AndSharedCodeListsAllCards()
    {
        using var s = PosStore.InMemory();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        s.ApplySync(FakeApi.Sync(T0, [Card(a, "A", ["46 0123-4", "ABC"]), Card(b, "B", ["777"]), Card(Guid.NewGuid(), "C", ["777"])]));

        // Spaces and hyphens are dropped on both sides, so "46 0123-4" and "460-1234" both become
        // 4601234.
        Assert.Equal(a, s.FindByBarcode("460-1234")!.Id);
        Assert.Equal(a, s.FindByBarcode("ABC")!.Id);
        // Two cards share "777", and both are returned.
        Assert.Equal(2, s.FindAllByBarcode("777").Count);

        s.ApplySync(FakeApi.Sync(T0, [Card(a, "A", ["999"])]));            // коды карточки заменяются целиком
        // The old code no longer finds card a.
        Assert.Null(s.FindByBarcode("4601234"));
    }

    [Fact]
    public void SearchByName_RanksExactPrefixWordSubstring()
    {
        using var s = PosStore.InMemory();
        string[] names = ["Напиток кофейный", "Какао-кофе", "Молотый кофе", "Кофе зерновой", "Кофе", "Чай"];
        s.ApplySync(FakeApi.Sync(T0, names.Select(n => Card(Guid.NewGuid(), n)).ToList()));

        // The query is trimmed and matched case-insensitively; "Какао-кофе" ranks last, so a
        // hyphen does not start a word here, and "Чай" is not matched.
        Assert.Equal(["Кофе", "Кофе зерновой", "Молотый кофе", "Напиток кофейный", "Какао-кофе"],
            s.SearchByName(" КОФЕ ").Select(p => p.Name));
        // A query of only whitespace finds nothing.
        Assert.Empty(s.SearchByName("  "));
    }

    [Fact]
    public void SaleQueue_EnqueueIdempotent_PendingSentFailed()
    {
        using var s = PosStore.InMemory();
        var sales = Enumerable.Range(0, 3).Select(_ => SyncTests.Sale()).ToList();
        foreach (var x in sales) s.EnqueueSale(x);
        // Enqueueing again with the same ClientSaleId is ignored, so the first PaidCash is kept.
        s.EnqueueSale(sales[0] with { PaidCash = 1m });

        Assert.Equal(3, s.PendingCount());
        Assert.Equal(sales[0].PaidCash, s.PendingSales().Single(x => x.ClientSaleId == sales[0].ClientSaleId).PaidCash);

        s.MarkSent(sales[0].ClientSaleId);
        s.MarkFailed(sales[1].ClientSaleId, "ошибка");
        // Both sent and failed sales leave the pending list.
        Assert.Equal([sales[2].ClientSaleId], s.PendingSales().Select(x => x.ClientSaleId));
    }
}
