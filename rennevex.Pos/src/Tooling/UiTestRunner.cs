/*
 * Drives the real sale screen in a headless Avalonia session and reports each check as OK or FAIL,
 * returning 0 only when none failed. One product priced 1290 is seeded into an in-memory store,
 * and SaleViewModel is bound to a SaleView inside a 1366×768 window. Each step sets ScanInput or
 * runs a command, then Pump processes queued UI work before the view model, the rendered text
 * blocks, a captured frame and the offline queue are checked. The steps run in order (scan, repeat
 * scan, clear, then scan and pay), so each check depends on the state the step before it left.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rennevex.Pos.Core.Data;
using rennevex.Pos.Hardware;
using rennevex.Pos.Services;
using rennevex.Pos.ViewModels;
using rennevex.Pos.Views;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Tooling;

/// <summary>
/// Headless-GUI тест: поднимает Avalonia на headless-бэкенде, кладёт товар в каталог,
/// жмёт ввод штрихкода/количества, оплату наличными, отрисовывает кадры и проверяет,
/// что позиция, итог и сумма реально WYSIWYG. Запуск: <c>POS --uitest</c>.
/// </summary>
public static class UiTestRunner
{
    public static int Run(string[] args)
    {
        // Check records a failure but never stops the run, so every step executes and the final
        // count tells how many failed.
        int failures = 0;
        void Check(bool ok, string label)
        {
            Console.WriteLine($"[uitest] {(ok ? "OK  " : "FAIL")} {label}");
            if (!ok) failures++;
        }

        // Skia with UseHeadlessDrawing off renders real pixels, which CaptureRenderedFrame needs;
        // SetupWithoutStarting starts no app lifetime, so Pump drives the dispatcher.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();

        using var store = PosStore.InMemory();
        var pid = Guid.NewGuid();
        store.ApplySync(new PosSyncResponse
        {
            ServerTime = DateTime.UtcNow,
            Products = new[]
            {
                new ProductSyncDto
                {
                    Id = pid,
                    Name = "Кофе молотый 250г",
                    Barcodes = new[] { "4870001112223" },
                    UnitCode = "шт",
                    Packaging = 1,
                    VatPercent = 12,
                    VatEnabled = true,
                    IsMarked = false,
                    IsArchived = false,
                    UpdatedAt = DateTime.UtcNow,
                },
            },
            Prices = new[]
            {
                new PriceSyncDto
                {
                    ProductId = pid,
                    PriceTypeId = Guid.Empty,
                    PriceTypeName = "Розн",
                    IsSystem = true,
                    Amount = 1290m,
                    CurrencyCode = "KZT",
                    UpdatedAt = DateTime.UtcNow,
                },
            },
            Stocks = Array.Empty<StockSyncDto>(),
            Counterparties = Array.Empty<CounterpartySyncDto>(),
            DeletedProductIds = Array.Empty<Guid>(),
        });

        // Test constructor: no session, so no server API, and the sale flow runs offline.
        var services = new AppServices(store);
        var vm = new SaleViewModel(services);

        var view = new SaleView { DataContext = vm };
        var window = new Window { Content = view, Width = 1366, Height = 768 };
        window.Show();
        // Lets the window's layout and bindings settle before the first check.
        Pump();

        // Стартовый кадр: корзина пуста, итог 0.
        Check(vm.Lines.Count == 0, "стартовый чек пуст");

        // Скан штрихкода → позиция ровно одна.
        vm.ScanInput = "4870001112223";
        vm.ScanCommand.Execute(null);
        Pump();
        Check(vm.Lines.Count == 1, "после скана 1 позиция в корзине");
        // The Count guard keeps Lines[0] from throwing when the scan failed, so only these checks
        // fail.
        Check(vm.Lines.Count == 1 && vm.Lines[0].Name == "Кофе молотый 250г",
            "название позиции верное");
        Check(vm.Total == 1290m, $"ИТОГО = 1290, факт {vm.Total}");
        Check(vm.ItemCount == 1, "счётчик позиций = 1");

        // Текст действительно дошёл до отрисованного дерева визуалов.
        var texts = view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The text list was taken once, after the first scan, from the view's visual tree.
        Check(texts.Any(t => t == "Кофе молотый 250г"), "название отрисовано в дереве");
        // DigitsOnly keeps only digits, so "1 290 ₸" and "1290 ₸" both match regardless of group
        // separators.
        Check(texts.Any(t => t != null && t.Contains('₸') && DigitsOnly(t) == "1290"),
            "ИТОГО отрисовано (1290 ₸)");

        // Второй скан того же кода → +1 к количеству у существующей позиции (2 шт).
        vm.ScanInput = "4870001112223";
        vm.ScanCommand.Execute(null);
        Pump();
        Check(vm.Lines.Count == 1 && vm.Lines[0].Quantity == 2m, "повторный скан штучного = +1 к количеству");
        // 2 × 1290 = 2580.
        Check(vm.Total == 2580m, $"ИТОГО после 2 шт = 2580, факт {vm.Total}");

        // Кадр не пустой (реально отрисовано окно 1366×768).
        var bmp = window.CaptureRenderedFrame();
        // The frame must match the window size set above.
        Check(bmp is not null && bmp.PixelSize.Width == 1366 && bmp.PixelSize.Height == 768,
            "кадр отрисован 1366×768");

        // Очистка → корзина пуста.
        vm.ClearCommand.Execute(null);
        Pump();
        Check(vm.Lines.Count == 0 && vm.Total == 0m, "очистка чека обнуляет корзину");

        // Оплата наличными: позиция → ПОЛНАЯ оплата → чек в очереди, корзина очищена.
        // Принтер заменяется заглушкой, чтобы оплата ничего не печатала.
        services.Printer = new NullPrinter();

        // Для оплаты нужна открытая смена: задаём её через CurrentShift.
        var cashShiftId = Guid.NewGuid();
        var retailPointId = Guid.NewGuid();
        // Reading Checkout here creates it lazily on AppServices; the payment below is then
        // expected to carry this shift's Id and RetailPointId.
        services.Checkout.CurrentShift = new rennevex.Pos.Core.Models.PosShift
        {
            Id = cashShiftId,
            Number = "С-TEST-1",
            RetailPointId = retailPointId,
            CashAccountId = Guid.NewGuid(),
            OpeningFloat = 0m,
        };

        // The cart was cleared, so this scan gives one line at 1290.
        vm.ScanInput = "4870001112223";
        vm.ScanCommand.Execute(null);
        Pump();
        // Runs the payment synchronously; 2000 is the amount later checked as PaidCash, and 710
        // equals 2000 − 1290.
        vm.CommitPaymentAsync(2000m, 0m, 710m).GetAwaiter().GetResult();
        Pump();
        Check(store.PendingCount() == 1, "после оплаты 1 чек в офлайн-очереди");
        // The only queued sale should be the one from this payment.
        var enq = store.PendingSales(200).FirstOrDefault();
        Check(enq is not null
              && enq.CashShiftId == cashShiftId
              && enq.RetailPointId == retailPointId,
            "чек привязан к смене и точке");
        Check(enq is not null && enq.PaidCash == 2000m, "сумма оплаты сохранена");
        Check(vm.Lines.Count == 0, "корзина очищена после оплаты");

        window.Close();
        Console.WriteLine(failures == 0 ? "[uitest] РЕЗУЛЬТАТ: OK" : $"[uitest] РЕЗУЛЬТАТ: ПРОВАЛЕНО ({failures})");
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs queued UI-thread jobs four times, since jobs run in one pass can queue more work that
    /// the next pass picks up.
    /// </summary>
    private static void Pump()
    {
        for (int i = 0; i < 4; i++)
            Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Null gives an empty string, and every non-digit, such as a space or ₸, is dropped.
    /// </summary>
    internal static string DigitsOnly(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Заглушка принтера: печать ничего не делает.</summary>
    private sealed class NullPrinter : IReceiptPrinter
    {
        public string Name => "null";

        /// <summary>
        /// Completes at once, so the payment flow never waits on print output.
        /// </summary>
        public System.Threading.Tasks.Task PrintAsync(ReceiptDoc doc, CancellationToken ct = default)
            => System.Threading.Tasks.Task.CompletedTask;
    }
}
