/*
 * Runs ReturnViewModel against a sale committed on the fixture server. A receipt is looked up by
 * number, return quantities are chosen per line and committed. A second lookup shows what can
 * still be returned.
 */
using rennevex.Pos.Core.Logic;
using rennevex.Pos.ViewModels;
using Xunit;

namespace rennevex.Pos.Tests;

/// <summary>Возврат по чеку (ReturnViewModel) против заглушки бэк-офиса.</summary>
public class ReturnTests(Server server) : IClassFixture<Server>
{
    [Fact]
    public async Task FindReceipt_ChooseQty_Commit_ServerLowersReturnable()
    {
        var svc = await server.Till();
        var cart = new Cart();
        cart.AddProduct(svc.Store.FindByBarcode("4870200000011")!, 3m);
        await svc.Checkout.CommitAsync(cart, 1560m, 0m, 0m);   // первый чек этого сервера — № 1
        var vm = new ReturnViewModel(svc) { ReceiptNo = "1" };

        await vm.Lookup();
        var line = Assert.Single(vm.Lines);
        vm.AdjustUp(line);
        vm.AdjustUp(line);
        // Two steps up and one down leave 1 of the 3 units, which is the 520 ₸ in the status.
        vm.AdjustDown(line);
        await vm.Commit();
        Assert.Equal("Возврат по чеку 1 оформлен: 520 ₸ наличными", vm.Status);
        Assert.Equal("ВОЗВРАТ", ((TestPrinter)svc.Printer).Docs.Last().Title);

        vm.ReceiptNo = "1";
        await vm.Lookup();
        line = vm.Lines.Single();
        Assert.Equal((1m, 2m), (line.Line.ReturnedQty, line.Line.ReturnableQty));
        vm.ReturnAll(line);
        // The quantity stops at the 2 units still returnable.
        vm.AdjustUp(line);
        Assert.Equal(2m, line.Qty);
        await vm.Commit();

        vm.ReceiptNo = "1";
        await vm.Lookup();
        Assert.EndsWith("всё уже возвращено", vm.Status);
        // With nothing left to return, the commit is disabled.
        Assert.False(vm.CanCommit);
    }

    [Fact]
    public async Task UnknownReceipt_NotFound()
    {
        var vm = new ReturnViewModel(await server.Till()) { ReceiptNo = "999" };
        await vm.Lookup();
        Assert.Equal(("Чек 999 не найден", 0), (vm.Status, vm.Lines.Count));
    }
}
