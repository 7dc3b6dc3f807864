/*
 * Handles returns against a sale receipt found on the server by its number. Lookup clears the
 * screen, fetches the receipt and lets Show wrap each original line in a ReturnLineVm whose Qty
 * starts at zero. AdjustDown, AdjustUp and ReturnAll change Qty within 0 and the returnable rest.
 * ReturnTotal and CanCommit are computed, so each change is followed by Recalc. Commit sends the
 * chosen lines through CheckoutService and then clears the screen, with _busy blocking a second
 * commit while the request runs.
 */
using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using Refit;
using rennevex.Pos.Services;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.ViewModels;

// Возврат по чеку (F9): номер чека → строки оригинала с остатком к возврату →
// количество по строкам → «Оформить возврат» (CheckoutService.CommitReturnAsync).
public partial class ReturnViewModel : ViewModelBase
{
    private readonly AppServices? _svc;
    /// <summary>
    /// Null until a lookup succeeds and again after a commit; CanCommit needs it.
    /// </summary>
    private PosReturnLookupDto? _receipt;   // найденный чек продажи
    private bool _busy;                     // двойной клик не оформит возврат дважды

    public ReturnViewModel() { }
    public ReturnViewModel(AppServices svc) => _svc = svc;

    public Action? GoBack { get; set; }

    [ObservableProperty]
    private string _receiptNo = "";

    [ObservableProperty]
    private string _status = "Введите номер чека продажи и нажмите Enter";

    public ObservableCollection<ReturnLineVm> Lines { get; } = new();

    /// <summary>Σ сумм строк, как в чеке возврата.</summary>
    public decimal ReturnTotal => Lines.Sum(l => l.LineSum);

    /// <summary>
    /// A receipt with every Qty at zero has ReturnTotal 0, so it cannot be committed.
    /// </summary>
    public bool CanCommit => _receipt is not null && !_busy && ReturnTotal > 0;

    /// <summary>
    /// Needed after any change to Lines, a Qty or _busy, because the bound totals raise nothing
    /// themselves.
    /// </summary>
    private void Recalc()
    {
        OnPropertyChanged(nameof(ReturnTotal));
        OnPropertyChanged(nameof(CanCommit));
    }

    public void Cancel() => GoBack?.Invoke();

    /// <summary>Ищет чек на сервере; неизвестный номер (null или 404) — сообщение, список пуст.</summary>
    public async Task Lookup()
    {
        var no = ReceiptNo.Trim();
        if (no.Length == 0) { Status = "Введите номер чека"; return; }
        if (_svc?.Api is null) { Status = "Нет связи с сервером — поиск чека недоступен"; return; }

        // Cleared before the request, so a receipt found earlier cannot be committed while a new
        // number is being looked up.
        _receipt = null;
        Lines.Clear();
        Recalc();
        Status = $"Поиск чека {no}…";
        try
        {
            var found = await _svc.Api.ReturnLookupAsync(no);
            if (found is null) { Status = $"Чек {no} не найден"; return; }
            Show(found);
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Only a 404 counts as an unknown number; other server errors take the general branch
            // below.
            Status = $"Чек {no} не найден";
        }
        catch (Exception ex) { Status = "Не удалось найти чек: " + ex.Message; }
    }

    private void Show(PosReturnLookupDto receipt)
    {
        _receipt = receipt;
        Lines.Clear();
        foreach (var l in receipt.Lines) Lines.Add(new ReturnLineVm { Line = l });
        // All is true for an empty list, so a receipt with no lines also reports everything as
        // returned.
        Status = $"Чек {receipt.Number} от {receipt.Date.ToLocalTime():dd.MM.yyyy HH:mm} · позиций: {receipt.Lines.Count}"
            + (receipt.Lines.All(l => l.ReturnableQty <= 0) ? " · всё уже возвращено" : "");
        Recalc();
    }

    /// <summary>«−»: на единицу меньше, не ниже нуля.</summary>
    public void AdjustDown(ReturnLineVm line)
    {
        // A weighed line at 0.45 gives Max(0, -0.55), which is 0.
        line.Qty = Math.Max(0m, line.Qty - 1);
        Recalc();
    }

    /// <summary>«+»: на единицу больше, не выше остатка к возврату.</summary>
    public void AdjustUp(ReturnLineVm line)
    {
        // With 0.45 kg returnable and Qty 0, Min(0.45, 1) is 0.45, so one press takes the whole
        // weighed rest.
        line.Qty = Math.Min(line.Line.ReturnableQty, line.Qty + 1);
        Recalc();
    }

    /// <summary>«Всё»: весь остаток строки к возврату.</summary>
    public void ReturnAll(ReturnLineVm line)
    {
        line.Qty = line.Line.ReturnableQty;
        Recalc();
    }

    /// <summary>
    /// Возвращает деньги тем же способом, что и оплата: картой — на карту, иначе наличными.
    /// </summary>
    public async Task Commit()
    {
        // CanCommit is checked again because a command can fire after the button state has
        // changed.
        if (_svc is null || _receipt is null || !CanCommit) return;
        var chosen = Lines.Where(l => l.Qty > 0).ToList();
        // Taken before the lines are cleared, because the status message needs it afterwards.
        var total = ReturnTotal;
        // Only Card refunds to the card; any other payment value refunds the whole sum in cash.
        var byCard = _receipt.Payment == PosSalePayment.Card;

        // Raised through Recalc before the await, so the commit button is disabled while the
        // request runs.
        _busy = true;
        Recalc();
        try
        {
            // Each line goes at its original unit price with no discount. The last argument gives
            // name and short unit for each chosen line, in the same order as the lines.
            var r = await _svc.Checkout.CommitReturnAsync(
                chosen.Select(l => new PosSaleLineDto
                {
                    ProductId = l.Line.ProductId, Quantity = l.Qty, UnitPrice = l.Line.UnitPrice, Discount = 0,
                }).ToList(),
                _receipt.SaleId,
                refundCash: byCard ? 0 : total,
                refundCard: byCard ? total : 0,
                chosen.Select(l => (l.Line.Name, l.Line.UnitShort)).ToList());

            // PushedNow false marks a return still waiting to be sent; Printed false adds the
            // print error.
            Status = $"Возврат по чеку {_receipt.Number} оформлен: {total:N0} ₸ "
                + (byCard ? "на карту" : "наличными")
                + (r.PushedNow ? "" : " · ждёт отправки на сервер")
                + (r.Printed ? "" : " · чек не напечатан: " + r.PrintError);
            // Clearing only after success keeps the selection on screen after a failure so it can
            // be retried.
            _receipt = null;
            Lines.Clear();
            ReceiptNo = "";
        }
        catch (Exception ex) { Status = "Не удалось оформить возврат: " + ex.Message; }
        finally
        {
            // Reset in finally, so a failed commit does not leave the button disabled.
            _busy = false;
            Recalc();
        }
    }

    /// <summary>Заготовка для скриншотов: найденный чек, часть позиций выбрана.</summary>
    public static ReturnViewModel Sample()
    {
        var vm = new ReturnViewModel { ReceiptNo = "000148" };
        vm.Show(new PosReturnLookupDto
        {
            SaleId = Guid.NewGuid(), Number = "000148", Date = new DateTime(2026, 3, 14, 12, 40, 0),
            Payment = PosSalePayment.Cash,
            Lines = new[]
            {
                new PosReturnLineDto { ProductId = Guid.NewGuid(), Name = "Молоко 3,2% 1 л", Barcode = "4870001234567",
                    UnitCode = "796", UnitPrice = 520, SoldQty = 2, ReturnedQty = 0, ReturnableQty = 2 },
                new PosReturnLineDto { ProductId = Guid.NewGuid(), Name = "Хлеб пшеничный нарезной", Barcode = "4870002345678",
                    UnitCode = "796", UnitPrice = 250, SoldQty = 1, ReturnedQty = 0, ReturnableQty = 1 },
                new PosReturnLineDto { ProductId = Guid.NewGuid(), Name = "Сыр российский (весовой)", Barcode = "2100042",
                    UnitCode = "166", UnitShort = "кг", UnitPrice = 4200, SoldQty = 0.45m, ReturnedQty = 0, ReturnableQty = 0.45m },
                new PosReturnLineDto { ProductId = Guid.NewGuid(), Name = "Вода питьевая 1,5 л", Barcode = "4870003456789",
                    UnitCode = "796", UnitPrice = 180, SoldQty = 6, ReturnedQty = 2, ReturnableQty = 4 },
            },
        });
        // Setting Qty directly raises nothing for ReturnTotal, hence the Recalc before returning;
        // the total is 520 + 250 + 2 × 180 = 1130.
        vm.Lines[0].Qty = 1;
        vm.ReturnAll(vm.Lines[1]);
        vm.Lines[3].Qty = 2;
        vm.Recalc();
        return vm;
    }
}

/// <summary>Строка чека продажи на экране возврата; <see cref="Qty"/> — сколько вернуть.</summary>
public partial class ReturnLineVm : ObservableObject
{
    /// <summary>
    /// The original sale line; its ReturnableQty caps Qty and its UnitPrice prices LineSum.
    /// </summary>
    public required PosReturnLineDto Line { get; init; }
    public string ProductName => Line.Name;

    /// <summary>
    /// Changes raise LineSum only; the screen total follows through the view model's Recalc.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineSum))]
    private decimal _qty;

    /// <summary>Как строка чека возврата: количество × цена, до копеек.</summary>
    public decimal LineSum => decimal.Round(Qty * Line.UnitPrice, 2);
}
