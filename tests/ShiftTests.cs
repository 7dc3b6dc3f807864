/*
 * Drives the shift view model against the stub back office. One test opens a shift with a float,
 * moves cash in and out, reads the running report, and closes with a counted amount. The other
 * checks that a shift cannot open while another till holds the same point. Sales are committed
 * directly through Checkout, not through the sale screen.
 */
using rennevex.Pos.Core.Logic;
using rennevex.Pos.ViewModels;
using Xunit;

namespace rennevex.Pos.Tests;

/// <summary>Смена (ShiftViewModel): открытие, внесение/изъятие, отчёт, закрытие с Z.</summary>
public class ShiftTests(Server server) : IClassFixture<Server>
{
    [Fact]
    public async Task Open_Drawer_Report_CloseWithCountedCash()
    {
        var svc = await server.Till();
        // A non-null start value lets the final Assert.Null prove that OnShiftChanged was called
        // with null on close.
        string? header = "—";
        var vm = new ShiftViewModel(svc) { OnShiftChanged = s => header = s };
        Assert.False(vm.IsOpen);

        vm.OpeningFloat = 5000m;
        await vm.OpenShiftCommand.ExecuteAsync(null);
        Assert.True(vm.IsOpen);
        Assert.Equal((vm.ShiftNumber, vm.ShiftNumber, 5000m), (header, svc.Checkout.CurrentShift!.Number, vm.Report!.openingFloat));

        var cart = new Cart();
        cart.AddProduct(svc.Store.FindByBarcode("4870200000011")!);
        // The report below counts this milk sale as 520 in cash.
        await svc.Checkout.CommitAsync(cart, 1000m, 0m, 480m);
        (vm.DrawerAmount, vm.DrawerReason) = (1000m, "размен");
        await vm.DrawerInCommand.ExecuteAsync(null);
        vm.DrawerAmount = 300m;
        await vm.DrawerOutCommand.ExecuteAsync(null);
        // Expected cash is 5000 float + 520 sales + 1000 in − 300 out = 6220.
        Assert.Equal((520m, 1000m, 300m, 6220m), (vm.Report.sales.cash, vm.Report.drawer!.In, vm.Report.drawer.Out, vm.Report.expectedCash));

        vm.CountedCash = 6200m;
        await vm.CloseShiftCommand.ExecuteAsync(null);

        // The difference is counted minus expected, 6200 − 6220 = −20, which is shown as a
        // shortage.
        Assert.Equal((6220m, 6200m, -20m, "Недостача"), (vm.ZExpected, vm.ZActual, vm.ZDifference, vm.ZDifferenceText));
        Assert.False(vm.IsOpen || svc.Checkout.HasOpenShift);
        Assert.Null(header);
    }

    [Fact]
    public async Task Open_RefusedWhileAnotherTillHoldsPoint()
    {
        // Both tills log in as the same cashier at Point2, and the first one opens a shift there.
        var first = new ShiftViewModel(await server.Till("kassir2", "kassa2", Server.Point2));
        await first.OpenShiftCommand.ExecuteAsync(null);
        var svc = await server.Till("kassir2", "kassa2", Server.Point2);
        var vm = new ShiftViewModel(svc);

        await vm.OpenShiftCommand.ExecuteAsync(null);

        Assert.StartsWith("Не удалось открыть смену", vm.Message);
        Assert.False(vm.IsOpen || svc.Checkout.HasOpenShift);
        // Once the first till closes its shift with 0 counted, the point is free and the second
        // till's open succeeds.
        first.CountedCash = 0m;
        await first.CloseShiftCommand.ExecuteAsync(null);
        await vm.OpenShiftCommand.ExecuteAsync(null);
        Assert.True(vm.IsOpen);
    }
}
