/*
 * Runs the sale screen's view model against a catalog pulled from the stub back office that the
 * Server fixture starts, with a fresh till for each test. Input goes through Scan, which sets the
 * scan text and then runs the async scan command. Each test then checks the cart lines, the totals
 * and the dialog flags. Together they cover barcode and name lookup with candidate pickers, typed
 * weights, weighted labels, line editing, receipt discounts, parking and resuming, and creating an
 * unknown product on the server.
 */
using rennevex.Pos.ViewModels;
using rennevex.Shared.Barcodes;
using Xunit;

namespace rennevex.Pos.Tests;

/// <summary>Экран продажи (SaleViewModel) на каталоге заглушки бэк-офиса.</summary>
public class SaleTests(Server server) : IClassFixture<Server>
{
    /// <summary>
    /// ScanInput is set before the command runs because the command is invoked with a null
    /// parameter, so it must take the code from the property.
    /// </summary>
    internal static Task Scan(SaleViewModel vm, string code)
    {
        vm.ScanInput = code;
        return vm.ScanCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Projects the lines to name and quantity pairs, so one assertion checks the cart's order and
    /// quantities together.
    /// </summary>
    static (string, decimal)[] Lines(SaleViewModel vm) => vm.Lines.Select(l => (l.Name, l.Quantity)).ToArray();

    [Fact]
    public async Task Scan_Picker_Search_TypedWeight_WeightedLabel()
    {
        var svc = await server.Till();
        // Weighted-label parsing is switched on before the view model is built, so the label scan
        // near the end resolves to a weighted product and not to an unknown code.
        svc.WeightedSettings = WeightedBarcodeSettings.Create(true, "", "", 5);
        var vm = new SaleViewModel(svc);

        // Scanning the same code twice ends as one line with quantity 2, not as two lines.
        await Scan(vm, "4870200000011");
        await Scan(vm, "4870200000011");
        Assert.Equal([("Молоко 3,2% 1 л", 2m)], Lines(vm));

        await Scan(vm, "4870200000097");   // две карточки на один штрихкод
        Assert.True(vm.IsScanPickerOpen);
        // Of the two cards on this code, the test picks the one priced 690.
        await vm.PickScanCandidateCommand.ExecuteAsync(vm.ScanCandidates.Single(p => p.Price == 690m));
        Assert.False(vm.IsScanPickerOpen);

        await Scan(vm, "сок");             // по названию — несколько
        Assert.Equal(("По «сок» найдено: 2", 2), (vm.ScanPickerSubtitle, vm.ScanCandidates.Count));
        vm.ScanPickerCancelCommand.Execute(null);

        await Scan(vm, "яблоки");          // весовой, весов нет — ввод веса
        Assert.True(vm.IsWeightEntryOpen);
        vm.WeightEntryValue = 0.5m;
        vm.WeightEntryConfirmCommand.Execute(null);

        await Scan(vm, "2000101012344");   // этикетка весов: товар 00101, 1,234 кг
        // The list shows the newest line first, so the label scan heads it and the first milk scan
        // is last.
        Assert.Equal([("Яблоки Апорт", 1.234m), ("Яблоки Апорт", 0.5m), ("Сок яблочный 1 л (акция)", 1m), ("Молоко 3,2% 1 л", 2m)], Lines(vm));
        // The terms run from the oldest line to the newest: two milk at 520 make 1040, then the
        // picked juice at 690, then the apples at one price of 890 per kg, which gives 0.5 × 890 =
        // 445 and 1.234 × 890 = 1098.26.
        Assert.Equal(1040m + 690m + 445m + 1098.26m, vm.Total);
    }

    [Fact]
    public async Task Lines_Discount_Park_Clear_StockWarning()
    {
        var vm = new SaleViewModel(await server.Till());
        await Scan(vm, "4870200000066");   // масло: на остатке −3
        await Scan(vm, "4870200000035");   // кефир: на остатке 12
        var (kefir, butter) = (vm.Lines[0], vm.Lines[1]);
        // Lines[0] is kefir because the newest line comes first, and only the butter, with
        // negative stock, carries a warning.
        Assert.Equal(("нет на остатке — уйдёт в минус", null), (butter.StockWarning, kefir.StockWarning));
        // A quantity of 13 against a stock of 12 brings the warning onto the kefir line.
        vm.SetLineQuantity(kefir, 13);
        Assert.Equal("на остатке 12 шт — уйдёт в минус", kefir.StockWarning);

        vm.DecLineCommand.Execute(kefir);
        vm.IncLineCommand.Execute(butter);
        // At 12 the quantity equals the stock, so the warning clears, and the total is 12 × 610 +
        // 2 × 1350.
        Assert.Equal((12m, null, 2m, 12 * 610m + 2 * 1350m), (kefir.Quantity, kefir.StockWarning, butter.Quantity, vm.Total));
        vm.RemoveLineCommand.Execute(kefir);
        vm.DecLineCommand.Execute(butter);
        // The butter goes from 2 to 0, and since kefir is already removed the cart ends up empty.
        vm.DecLineCommand.Execute(butter);
        Assert.True(vm.IsCartEmpty);

        await Scan(vm, "4870200000042");
        await Scan(vm, "4870200000080");
        vm.DiscountOpenCommand.Execute(null);
        vm.DiscountInput = 1170m;          // не меньше суммы чека
        vm.DiscountConfirmCommand.Execute(null);
        Assert.NotNull(vm.DiscountError);
        vm.DiscountInput = 170m;
        vm.DiscountConfirmCommand.Execute(null);
        // A discount of 170 on a subtotal of 1170 leaves 1000.
        Assert.Equal((1170m, 170m, 1000m), (vm.Subtotal, vm.Discount, vm.Total));

        vm.ParkCommand.Execute(null);
        await Scan(vm, "4870200000103");
        vm.ResumeCommand.Execute(null);    // поверх начатого чека — нельзя
        // One cart is parked and the current cart keeps its single item, which shows the refused
        // resume changed nothing.
        Assert.Equal((1, 1), (vm.ParkedCount, vm.ItemCount));
        vm.ClearCommand.Execute(null);
        vm.ResumeCommand.Execute(null);
        // After clearing, the parked cart comes back with both items and its 170 discount, so the
        // total is 1000 again.
        Assert.Equal((0, 2, 1000m), (vm.ParkedCount, vm.ItemCount, vm.Total));

        var choco = vm.Lines[0];
        choco.Model!.Discount = 100m;      // скидка в строке шоколада
        vm.SetLineQuantity(choco, 1);
        vm.DiscountOpenCommand.Execute(null);
        // The dialog opens filled with the current receipt discount.
        Assert.Equal(170m, vm.DiscountInput);
        vm.DiscountInput = 1100m;          // меньше суммы 1170, но не меньше 1070 за вычетом скидки в строке
        vm.DiscountConfirmCommand.Execute(null);
        Assert.NotNull(vm.DiscountError);
    }

    [Fact]
    public async Task UnknownBarcode_QuickCreatedOnServer()
    {
        var svc = await server.Till();
        var vm = new SaleViewModel(svc);

        // This code is absent from the pulled catalog, so the scan opens quick-create and adds no
        // line.
        await Scan(vm, "4870299999994");
        Assert.True(vm.IsQuickCreateOpen);
        (vm.QuickCreateName, vm.QuickCreatePrice) = ("Халва 300 г", 760m);
        await vm.QuickCreateConfirmCommand.ExecuteAsync(null);

        Assert.Equal(("Халва 300 г", 760m), (vm.Lines.Single().Name, vm.Total));
        // Pulling the catalog again and finding the code in the local store shows the card was
        // created on the server and not only in the cart.
        await svc.Sync!.PullCatalogAsync();
        Assert.Equal(760m, svc.Store.FindByBarcode("4870299999994")!.Price);
    }
}
