using System.Diagnostics;
using rennevex.Pos.Core.Data;
using rennevex.Pos.Core.Logic;

namespace rennevex.Pos.Tooling;

/// <summary>
/// Замер скорости путей смоука на каталоге 30 000 товаров: засев, поиск по штрихкоду и имени,
/// чек → оплата → очередь. Запуск: POS --bench. Только цифры, код выхода 0.
/// </summary>
public static class BenchRunner
{
    public static int Run(string[] args)
    {
        Console.WriteLine("=== POS bench ===");
        using var store = PosStore.InMemory();

        // тот же засев, что у --smoke --big
        var sw = Stopwatch.StartNew();
        var seeded = SmokeRunner.SeedCatalog(store, big: true);
        Console.WriteLine($"Засев каталога: {store.ProductCount()} товаров за {sw.ElapsedMilliseconds} мс");

        // Barcodes run 4870000000000 + i (see SeedCatalog); the step spreads lookups over the whole
        // catalogue.
        Time("Поиск по штрихкоду", 1000, i => store.FindByBarcode((4_870_000_000_000L + i * 29 % seeded.Count).ToString()));
        Time("Поиск по имени «товар 1»", 100, _ => store.SearchByName("товар 1", 20));
        Time("Поиск по имени «товар 2999»", 100, _ => store.SearchByName("товар 2999", 20));

        Time("Чек → оплата → очередь", 1000, i =>
        {
            var a = store.GetProduct(seeded[i % seeded.Count])!;
            var b = store.GetProduct(seeded[(i + 1) % seeded.Count])!;
            var cart = new Cart();
            cart.AddProduct(a, 2m);
            cart.AddProduct(b, 1m);
            var totals = cart.Totals();
            var pay = PaymentMath.Compute(totals.Total, totals.Total + 500m);
            store.EnqueueSale(Checkout.BuildSale(cart, pay.Paid, 0m, new CheckoutContext(null, null, null)));
        });
        Console.WriteLine($"Очередь офлайн: {store.PendingCount()} чеков");
        Console.WriteLine($"Всего: {sw.ElapsedMilliseconds} мс");
        return 0;
    }

    /// <summary>Runs <paramref name="op"/> n times and prints the mean and the slowest call.</summary>
    private static void Time(string label, int n, Action<int> op)
    {
        var max = 0d;
        var total = Stopwatch.StartNew();
        for (var i = 0; i < n; i++)
        {
            var one = Stopwatch.StartNew();
            op(i);
            max = Math.Max(max, one.Elapsed.TotalMilliseconds);
        }
        Console.WriteLine($"{label}: {n} раз, среднее {total.Elapsed.TotalMilliseconds / n:F3} мс, макс. {max:F3} мс");
    }
}
