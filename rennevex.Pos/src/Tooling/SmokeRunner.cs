/*
 * Runs a scripted checkout scenario against an in-memory store with no UI and turns the outcome
 * into a process exit code. SeedCatalog fills the catalog through the same ApplySync used for
 * server data; Run then times a barcode and a name lookup, builds a two-product cart, computes
 * payment, queues five offline sales, checks shift cash math and derives a batch key from the
 * queue. Every line is printed and collected, and the collected report is also written to a file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using rennevex.Pos.Core.Data;
using rennevex.Pos.Core.Logic;
using rennevex.Pos.Core.Models;
using rennevex.Pos.Core.Sync;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Tooling;

/// <summary>
/// Headless-смоук без GUI: холодный старт, засев 30k каталога, поиск по штрихкоду/имени,
/// чек → корзина → оплата → очередь офлайн, idempotency-ключи батча, расчёт смены.
/// Запуск: POS --smoke [--big]. Код выхода 0 = всё сошлось.
/// </summary>
public static class SmokeRunner
{
    public static int Run(string[] args)
    {
        var log = new List<string>();
        // Log prints and keeps each line so the same report can be written out at the end.
        void Log(string s) { Console.WriteLine(s); log.Add(s); }

        var processStartMs = 0d;
        // Time from process start to here; if the start time can't be read it stays 0.
        try { processStartMs = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; } catch { }

        var init = Stopwatch.StartNew();
        // A fresh in-memory store means the queue starts empty, so the pending count of 5 below
        // depends only on this run.
        using var store = PosStore.InMemory();

        // засев 50 (или --big: 30 000) товаров через штатный путь ApplySync
        var seeded = SeedCatalog(store, big: args.Contains("--big"));
        var seedMs = init.ElapsedMilliseconds;

        // поиск по штрихкоду / имени
        var barcodeTimer = Stopwatch.StartNew();
        // 4870000000005 is the base 4870000000000 plus index 5 in SeedCatalog, the sixth product,
        // present in both the 50 and 30 000 seeds.
        var byBarcode = store.FindByBarcode("4870000000005");
        barcodeTimer.Stop();

        var nameTimer = Stopwatch.StartNew();
        // Only the match count and time are logged; this lookup does not affect the result.
        var byName = store.SearchByName("товар 1", 20);
        nameTimer.Stop();

        // сборка корзины: 2 × seeded[0] + 1 × seeded[1], оплата с запасом 500 ₸
        var cart = new Cart();
        // seeded[0] is index 0, which SeedCatalog makes a kg product with packaging 2 and price
        // 100; seeded[1] is a piece product at 101.
        var a = store.GetProduct(seeded[0])!;
        var b = store.GetProduct(seeded[1])!;
        cart.AddProduct(a, 2m);
        cart.AddProduct(b, 1m);
        var totals = cart.Totals();
        // Tendered amount is the total plus 500, so the final check requires Sufficient to be
        // true.
        var pay = PaymentMath.Compute(totals.Total, totals.Total + 500m);

        // очередь чеков офлайн + стабильный ключ батча
        for (int i = 0; i < 5; i++)
            store.EnqueueSale(new PosSaleDto
            {
                ClientSaleId = Guid.NewGuid(),
                OccurredAt = DateTime.UtcNow,
                Payment = PosSalePayment.Cash,
                PaidCash = totals.Total,
                PaidCard = 0,
                Lines = new[] { new PosSaleLineDto { ProductId = seeded[0], Quantity = 1, UnitPrice = a.Price, Discount = 0 } },
            });
        var pending = store.PendingCount();

        // смена (должно = openingFloat + cashSales − cashRefunds + capitalization − withdrawal)
        var expected = ShiftMath.ExpectedCash(5000m, 3775m, 1500m, 10000m, 3000m);
        // Expected cash is 5000 + 3775 − 1500 + 10000 − 3000 = 14275, so a counted 14775 should
        // give a difference of 500; both numbers are checked below.
        var diff = ShiftMath.CashDifference(14775m, expected);

        // стабильный ClientBatchId: одна и та же пачка → одинаковый UUID
        var batch = store.PendingSales(200).Select(s => s.ClientSaleId);
        // Built from the IDs of up to 200 pending sales; the key is only logged, not checked.
        var batchKey = SyncService.StableBatchKey(batch);

        Log("=== POS smoke ===");
        Log($"ОС: {RuntimeInformation.OSDescription}");
        Log($"Холодный старт (процесс→логика): {processStartMs:F0} мс");
        Log($"Каталог засеян: {store.ProductCount()} товаров за {seedMs} мс");
        Log($"Поиск по штрихкоду: {(byBarcode is null ? "НЕ найден" : byBarcode.Name)} за {barcodeTimer.Elapsed.TotalMilliseconds:F2} мс");
        Log($"Поиск по имени: {byName.Count} совпадений за {nameTimer.Elapsed.TotalMilliseconds:F2} мс");
        Log($"Чек: {totals.LineCount} поз., итог {totals.Total} ₸; оплата {pay.Paid} ₸ → сдача {pay.Change} ₸ (достаточно: {pay.Sufficient})");
        Log($"Очередь офлайн: {pending} чеков (ожид. 5); idempotency-ключ батча: {batchKey}");
        Log($"Смена: должно {expected} ₸, факт 14775 ₸, разница {diff} ₸");
        Log($"Всего инициализация+сценарий: {init.ElapsedMilliseconds} мс");

        // Pass needs the barcode hit, sufficient payment, exactly 5 queued sales and the shift
        // figures 14275 and 500; timings, name matches and the batch key don't count.
        var ok = byBarcode is not null && pay.Sufficient && pending == 5 && expected == 14275m && diff == 500m;
        Log(ok ? "РЕЗУЛЬТАТ: OK" : "РЕЗУЛЬТАТ: ОШИБКА");

        // --out <путь> дублирует отчёт в файл; по умолчанию — во временную папку.
        var outPath = args.SkipWhile(a => a != "--out").Skip(1).FirstOrDefault()
                      ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pos-smoke-result.txt");
        // The path is the argument after --out, or the temp file when --out is absent or last; a
        // failed write is ignored and does not change the exit code.
        try { System.IO.File.WriteAllText(outPath, string.Join(Environment.NewLine, log)); } catch { }

        return ok ? 0 : 1;
    }

    /// <summary>Засев через штатный ApplySync: <paramref name="big"/> ? 30 000 : 50.</summary>
    internal static List<Guid> SeedCatalog(PosStore store, bool big)
    {
        // 50 by default, 30 000 with --big.
        var n = big ? 30_000 : 50;
        var products = new List<ProductSyncDto>(n);
        var prices = new List<PriceSyncDto>(n);
        var ids = new List<Guid>();

        for (int i = 0; i < n; i++)
        {
            var id = Guid.NewGuid();
            ids.Add(id);
            // Sequential 13-digit barcodes, so product i gets 4870000000000 + i.
            var barcode = (4_870_000_000_000L + i).ToString();
            // Every seventh product (i = 0, 7, 14 …) is sold by kg with packaging 2; the rest are
            // pieces with packaging 1.
            products.Add(new ProductSyncDto
            {
                Id = id,
                Name = $"Товар {i + 1}",
                Barcodes = new[] { barcode },
                UnitCode = i % 7 == 0 ? "кг" : "шт",
                Packaging = i % 7 == 0 ? 2 : 1,
                VatPercent = 12,
                VatEnabled = true,
                IsMarked = false,
                IsArchived = false,
                UpdatedAt = DateTime.UtcNow,
            });
            // Amount runs from 100 to 999 as i % 900 wraps, e.g. i = 900 gets 100 again.
            prices.Add(new PriceSyncDto
            {
                ProductId = id,
                PriceTypeId = Guid.Empty,
                PriceTypeName = "Розн",
                IsSystem = true,
                Amount = 100m + (i % 900),
                CurrencyCode = "KZT",
                UpdatedAt = DateTime.UtcNow,
            });
        }

        // One ApplySync carries the whole catalog with empty stocks, counterparties and deletions.
        store.ApplySync(new PosSyncResponse
        {
            ServerTime = DateTime.UtcNow,
            Products = products,
            Prices = prices,
            Stocks = Array.Empty<StockSyncDto>(),
            Counterparties = Array.Empty<CounterpartySyncDto>(),
            DeletedProductIds = Array.Empty<Guid>(),
        });

        // IDs are in seed order, so ids[k] matches barcode 4870000000000 + k.
        return ids;
    }
}
