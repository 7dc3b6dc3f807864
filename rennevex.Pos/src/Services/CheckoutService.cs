using rennevex.Pos.Core.Logic;
using rennevex.Pos.Core.Models;
using rennevex.Pos.Core.Sync;
using rennevex.Pos.Hardware;
using rennevex.Shared.Pos.V1;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace rennevex.Pos.Services;

/// <summary>
/// Оформление продажи в рантайме: собирает продажу из корзины, кладёт её в локальную очередь
/// продаж, отправляет чек на печать и — если есть сеть — сразу отправляет на сервер.
/// Без сети продажа всё равно не теряется: она ждёт в очереди до восстановления связи.
/// </summary>
public sealed class CheckoutService
{
    private readonly AppServices _svc;
    /// <summary>
    /// Cached after the first read of CurrentShift; later reads never go back to the store, so a
    /// shift written to the kv by other code is not picked up.
    /// </summary>
    private PosShift? _shift;        // текущая смена; переживает рестарт ПОСа
    private bool _shiftLoaded;

    public CheckoutService(AppServices svc) => _svc = svc;

    private const string ShiftKey = "shift.current";

    /// <summary>Текущая смена. Пишется в локальный kv при каждом изменении и читается
    /// при первом обращении — чтобы после ПЕРЕЗАПУСКА ПОСа кассир не открывал смену заново.</summary>
    public PosShift? CurrentShift
    {
        get
        {
            if (!_shiftLoaded)
            {
                // The flag is set before the read, so a missing, empty or unparsable stored value
                // is tried only once and leaves the shift null.
                _shiftLoaded = true;
                try
                {
                    var raw = _svc.Store.GetKv(ShiftKey);
                    if (!string.IsNullOrEmpty(raw))
                        _shift = JsonSerializer.Deserialize<PosShift>(raw);
                }
                catch { _shift = null; }
            }
            return _shift;
        }
        set
        {
            _shift = value;
            _shiftLoaded = true;
            // Closing a shift stores an empty string rather than deleting the key, and the getter
            // reads empty as "no shift". A failed write is swallowed, so the in-memory shift can
            // differ from the stored one until the next restart.
            try { _svc.Store.SetKv(ShiftKey, value == null ? "" : JsonSerializer.Serialize(value)); }
            catch { }
        }
    }

    public bool HasOpenShift => CurrentShift != null;

    /// <summary>Открыть смену на точке (с экрана продажи и со страницы смены) и запомнить её.
    /// Null — на сервере нет наличного счёта.</summary>
    public async Task<PosShift?> OpenShiftAsync(Guid retailPointId, decimal openingFloat)
    {
        var accounts = await _svc.Api!.ShiftAccountsAsync();
        // Shifts are opened against the first account of kind 1, the cash account.
        var cash = accounts.FirstOrDefault(a => a.kind == 1);  // 1=cash
        if (cash is null) return null;

        var resp = await _svc.Api.OpenShiftAsync(new OpenShiftBody(
            retailPointId, cash.id, null, openingFloat));
        // The shift is stored locally only after the server accepts it.
        return CurrentShift = new PosShift
        {
            Id = resp.id, Number = resp.number, RetailPointId = retailPointId,
            CashAccountId = cash.id, OpeningFloat = openingFloat,
        };
    }

    /// <summary>Результат проведения.</summary>
    public sealed record CommitResult(
        Guid     ClientSaleId,
        bool     PushedNow,      // отправлено на сервер сразу
        int      PendingAfter,   // сколько всего ждёт
        bool     Printed,
        string?  PrintError);

    /// <returns>Результат проведения.
    ///   <paramref name="referenceSaleId"/> задаётся для ВОЗВРАТА: на какой чек возвращают.
    ///   <paramref name="customerId"/> задаётся, когда выбран покупатель.
    /// </returns>
    public async Task<CommitResult> CommitAsync(
        Cart cart, decimal paidCash, decimal paidCard, decimal change,
        bool isReturn = false,
        Guid? referenceSaleId = null,
        Guid? customerId = null,
        CancellationToken ct = default)
    {
        // The shift's retail point wins over the session's, so sales land on the point the shift
        // was opened at, even if the session changed after a restart.
        var ctx = new CheckoutContext(
            CashierUserId: _svc.Session?.CashierUserId,
            RetailPointId: CurrentShift?.RetailPointId ?? _svc.Session?.RetailPointId,
            CashShiftId:   CurrentShift?.Id);

        var sale = Checkout.BuildSale(cart, paidCash, paidCard, ctx,
            isReturn: isReturn, referenceSaleId: referenceSaleId, customerId: customerId);
        // The sale is queued before printing and pushing, so a printer or network failure after
        // this line never loses it; the caller learns of the failure only through Printed and
        // PrintError.
        _svc.Store.EnqueueSale(sale);

        // --- Печать — до отправки на сервер: продажа уже в очереди, чек не ждёт сети.
        var printed = false;
        string? printError = null;
        try
        {
            // Printing happens before the push, so a customer never waits on the network for the
            // receipt.
            await _svc.Printer.PrintAsync(BuildReceipt(cart, paidCash, paidCard, change, isReturn), ct);
            printed = true;
        }
        catch (Exception ex) { printError = ex.Message; }

        // --- Сеть. Неудача не страшна: продажа уже в очереди и уйдёт позже.
        var pushedNow = false;
        if (_svc.Sync != null)
        {
            try
            {
                // The push sends the whole queue, not just this sale. PushedNow is true when the
                // server accepted anything, which may be older sales while this one still waits.
                var r = await _svc.Sync.PushSalesAsync(ct);
                pushedNow = r.Accepted > 0;
            }
            catch { }
        }

        // PendingCount is read after the push, so it is what still waits once the push attempt has
        // finished.
        return new CommitResult(sale.ClientSaleId, pushedNow, _svc.Store.PendingCount(),
            Printed: printed, PrintError: printError);
    }

    /// <summary>Печатает товарный чек возврата со строками введённого количества.
    /// Сумма — Σ(количество×цена) строк.</summary>
    private ReceiptDoc BuildReturnReceipt(
        IReadOnlyList<PosSaleLineDto> lines, IReadOnlyList<(string Name, string Unit)> display,
        decimal refundCash, decimal refundCard)
    {
        var doc = new ReceiptDoc { Title = "ВОЗВРАТ" };
        doc.Add(_svc.Session?.StoreName ?? "Магазин", bold: true, center: true);
        var shiftNo = CurrentShift?.Number;
        if (shiftNo != null) doc.Add($"Смена {shiftNo}", center: true);
        var cashier = _svc.Session?.CashierName;
        if (cashier != null) doc.Add($"Кассир: {cashier}");
        doc.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        doc.Separator();

        decimal total = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // If display is shorter than lines, the product id and "шт" stand in for the name and
            // unit.
            var (name, unit) = i < display.Count ? display[i] : (l.ProductId.ToString(), "шт");
            // Each line is rounded to two decimals before summing, so the printed total equals the
            // sum of the printed lines; for example 0.333 × 150.00 = 49.95.
            var sum = decimal.Round(l.Quantity * l.UnitPrice, 2);
            total += sum;
            doc.Add(name);
            // N0 prints whole numbers, so kopeck-level amounts are rounded on paper while the
            // stored sale keeps the exact values.
            doc.Add($"  {l.Quantity:0.###} {unit} x {l.UnitPrice:N0}", $"{sum:N0}");
        }

        doc.Separator();
        doc.Add("К ВОЗВРАТУ", $"{total:N0} ₸", bold: true, big: true);
        if (refundCash > 0) doc.Add("Наличными", $"{refundCash:N0}");
        if (refundCard > 0) doc.Add("На карту", $"{refundCard:N0}");
        doc.Separator();
        doc.Add("ALL MARKET — система учёта торговли", center: true);
        return doc;
    }

    /// <summary>Возврат товара. Собирается из строк чека-оригинала (введённое кассиром
    /// количество), а не из корзины.</summary>
    public async Task<CommitResult> CommitReturnAsync(
        IReadOnlyList<PosSaleLineDto> lines,
        Guid referenceSaleId, decimal refundCash, decimal refundCard,
        IReadOnlyList<(string Name, string Unit)> display,
        CancellationToken ct = default)
    {
        // An empty return is refused before anything is queued or printed.
        if (lines.Count == 0)
            throw new InvalidOperationException("Не выбрано ни одной позиции для возврата.");

        // Both amounts above zero give Mixed; a card amount alone gives Card; everything else,
        // including both amounts at zero, is recorded as Cash.
        var method = refundCard > 0 && refundCash > 0 ? PosPaymentMethod.Mixed
                   : refundCard > 0                   ? PosPaymentMethod.Card
                   :                                    PosPaymentMethod.Cash;

        // Lines are used as given, without going through Checkout.BuildSale, so quantities and
        // prices come from the original receipt and no cart discounts apply.
        var sale = new PosSaleDto
        {
            ClientSaleId    = Guid.NewGuid(),
            OccurredAt      = DateTime.UtcNow,
            CashierUserId   = _svc.Session?.CashierUserId,
            RetailPointId   = CurrentShift?.RetailPointId ?? _svc.Session?.RetailPointId,
            CashShiftId     = CurrentShift?.Id,
            IsReturn        = true,
            ReferenceSaleId = referenceSaleId,
            Payment         = (int)method,
            PaidCash        = refundCash,
            PaidCard        = refundCard,
            Lines           = lines,
        };
        _svc.Store.EnqueueSale(sale);

        // --- Печать — до отправки на сервер, как в CommitAsync.
        var printed = false;
        string? printError = null;
        try
        {
            await _svc.Printer.PrintAsync(BuildReturnReceipt(lines, display, refundCash, refundCard), ct);
            printed = true;
        }
        catch (Exception ex) { printError = ex.Message; }

        var pushedNow = false;
        if (_svc.Sync != null)
        {
            try
            {
                var r = await _svc.Sync.PushSalesAsync(ct);
                pushedNow = r.Accepted > 0;
            }
            catch { }
        }

        return new CommitResult(sale.ClientSaleId, pushedNow, _svc.Store.PendingCount(),
            Printed: printed, PrintError: printError);
    }

    private ReceiptDoc BuildReceipt(Cart cart, decimal paidCash, decimal paidCard,
        decimal change, bool isReturn)
    {
        var totals = cart.Totals();
        var doc = new ReceiptDoc { Title = isReturn ? "ВОЗВРАТ" : "ТОВАРНЫЙ ЧЕК" };
        doc.Add(_svc.Session?.StoreName ?? "Магазин", bold: true, center: true);
        var shiftNo = CurrentShift?.Number;
        if (shiftNo != null) doc.Add($"Смена {shiftNo}", center: true);
        var cashier = _svc.Session?.CashierName;
        if (cashier != null) doc.Add($"Кассир: {cashier}");
        doc.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        doc.Separator();

        foreach (var l in cart.Lines)
        {
            doc.Add(l.Name);
            // Weighed goods show up to three decimals, for example 1.25; piece goods are rounded
            // to whole units.
            var qty = l.IsWeighed ? l.Quantity.ToString("0.###") : l.Quantity.ToString("0");
            doc.Add($"  {qty} {l.UnitShort} x {l.UnitPrice:N0}", $"{l.LineTotal:N0}");
        }
        doc.Separator();

        // Line discounts and the cart discount are printed together as one figure.
        var disc = totals.LineDiscounts + totals.CartDiscount;
        if (disc > 0) doc.Add("Скидка", $"-{disc:N0}");
        doc.Add("ИТОГО", $"{totals.Total:N0} ₸", bold: true, big: true);
        if (paidCash > 0) doc.Add("Наличные", $"{paidCash:N0}");
        if (paidCard > 0) doc.Add("Карта", $"{paidCard:N0}");
        if (change > 0) doc.Add("Сдача", $"{change:N0}");
        if (totals.Vat > 0) doc.Add("в т.ч. НДС", $"{totals.Vat:N0}");

        doc.Separator();
        doc.Add("Спасибо за покупку!", center: true);
        doc.Add("ALL MARKET — система учёта торговли", center: true);
        return doc;
    }
}
