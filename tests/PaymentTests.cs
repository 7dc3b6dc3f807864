/*
 * Tests taking payment and committing a sale. The first test drives PaymentViewModel on its own
 * and records each OnConfirm call. The others run SaleViewModel on a till prepared by the Server
 * fixture. Through TestPrinter and the store's pending count, they check that a sale is queued
 * before printing and sent afterwards, and that a failing printer or network keeps it.
 */
using rennevex.Pos.Core.Auth;
using rennevex.Pos.ViewModels;
using Xunit;

namespace rennevex.Pos.Tests;

/// <summary>Оплата (PaymentViewModel) и проведение чека: очередь → печать → сервер.</summary>
public class PaymentTests(Server server) : IClassFixture<Server>
{
    [Fact]
    public async Task Payment_Change_Shortfall_Card_Mixed()
    {
        var paid = new List<(decimal, decimal, decimal)>();
        var vm = new PaymentViewModel { Total = 1290m, OnConfirm = (cash, card, change) => { paid.Add((cash, card, change)); return Task.CompletedTask; } };

        foreach (var d in "1000") vm.KeypadCommand.Execute(d.ToString());
        Assert.False(vm.CanConfirm);
        // 1000 of 1290 is short, so this confirm adds nothing to paid, as the final list of three
        // entries shows.
        await vm.ConfirmCommand.ExecuteAsync(null);   // не хватает — не проводится
        vm.QuickCashCommand.Execute("2000");
        Assert.Equal(710m, vm.Change);
        await vm.ConfirmCommand.ExecuteAsync(null);

        vm.SelectCardCommand.Execute(null);
        await vm.ConfirmCommand.ExecuteAsync(null);

        vm.SelectMixedCommand.Execute(null);
        // The space in "1 000" is accepted. 1000 goes on card, the remaining 290 becomes cash due,
        // and there is no change.
        vm.CardAmountText = "1 000";
        Assert.Equal((290m, 0m, true), (vm.CashReceived, vm.Change, vm.CanConfirm));
        await vm.ConfirmCommand.ExecuteAsync(null);

        Assert.Equal([(2000m, 0m, 710m), (0m, 1290m, 0m), (290m, 1000m, 0m)], paid);
    }

    [Fact]
    public async Task Pay_OpensShift_Commit_QueuesPrintsPushes()
    {
        var svc = await server.Till();
        var printer = (TestPrinter)svc.Printer;
        var queuedAtPrint = -1;
        // Takes the pending queue size at print time. A value of 1 there shows the sale was stored
        // locally before printing.
        printer.OnPrint = _ => queuedAtPrint = svc.Store.PendingCount();
        PaymentViewModel? pay = null;
        var vm = new SaleViewModel(svc) { PaymentRequested = p => pay = p };
        await SaleTests.Scan(vm, "4870200000011");

        vm.PayCommand.Execute(null);       // смены нет — открыть прямо из кассы
        Assert.True(vm.IsShiftOpenPromptOpen);
        await vm.ShiftOpenConfirmCommand.ExecuteAsync(null);
        Assert.Equal(520m, pay!.Total);
        pay.QuickCashCommand.Execute("1000");
        await pay.ConfirmCommand.ExecuteAsync(null);

        Assert.Equal(("Чек проведён и отправлен на сервер", 1, 0), (vm.Message, queuedAtPrint, svc.Store.PendingCount()));
        Assert.Contains(printer.Docs.Single().Lines, l => (l.Left, l.Right) == ("Сдача", "480"));
        var report = await svc.Api!.ShiftReportAsync(svc.Checkout.CurrentShift!.Id);
        // The fixture server's shift report counts the 520 cash sale, and its expected cash equals
        // that sale.
        Assert.Equal((520m, 520m), (report.sales.cash, report.expectedCash));
    }

    [Fact]
    public async Task Commit_PrinterOrNetworkFails_SaleKept()
    {
        var svc = await server.Till();
        ((TestPrinter)svc.Printer).OnPrint = _ => throw new IOException("нет бумаги");
        var vm = new SaleViewModel(svc);
        await SaleTests.Scan(vm, "4870200000028");
        await vm.CommitPaymentAsync(250m, 0m, 0m);
        Assert.Equal(("Чек проведён и отправлен на сервер · печать не удалась", 0), (vm.Message, svc.Store.PendingCount()));

        // Points the API at an address where pushing fails. The next sale stays queued while the
        // cart is still cleared.
        svc.ConfigureApi(new PosSession { ServerUrl = "http://127.0.0.1:9", AccessToken = "a", RefreshToken = "r" });
        await SaleTests.Scan(vm, "4870200000028");
        await vm.CommitPaymentAsync(250m, 0m, 0m);
        Assert.Equal(("Чек проведён (в очереди: 1) · печать не удалась", 0), (vm.Message, vm.ItemCount));
    }
}
