using rennevex.Pos.Core.Models;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Core.Logic;

/// <summary>Контекст кассы, в котором пробивается чек (авторизованный кассир + состояние устройства).</summary>
public sealed record CheckoutContext(Guid? CashierUserId, Guid? RetailPointId, Guid? CashShiftId);

/// <summary>Сборка <see cref="PosSaleDto"/> из корзины и ввода оплаты.</summary>
public static class Checkout
{
    /// <summary>
    /// <paramref name="clientSaleId"/> задаётся вызывающим при повторном проведении
    /// того же чека — ретрай идёт с тем же id. Если id не задан, он генерируется здесь.
    /// </summary>
    /// <param name="occurredAt">Время пробития чека; null = сейчас (UTC). При повторном проведении передаётся время ОРИГИНАЛА.</param>
    public static PosSaleDto BuildSale(Cart cart, decimal paidCash, decimal paidCard,
        CheckoutContext ctx, Guid? clientSaleId = null, DateTime? occurredAt = null,
        bool isReturn = false, Guid? referenceSaleId = null, Guid? customerId = null, string? notes = null)
    {
        if (cart.IsEmpty) throw new InvalidOperationException("Пустой чек — нечего пробивать.");

        // The list is taken once so the discount shares and the DTO lines are built from the same
        // ordering, indexed together by position.
        var lines = cart.Lines.ToList();
        // Скидка на чек распределяется по строкам заранее: к собственной скидке
        // каждой строки добавляется её доля чековой скидки.
        var distributed = DistributeCartDiscount(lines, cart.Totals().CartDiscount); // как в итогах: урезана под уменьшившиеся строки

        // Both amounts positive means mixed payment; otherwise any card amount means card, and
        // zero or negative amounts fall back to cash.
        var payment = paidCard > 0 && paidCash > 0 ? PosPaymentMethod.Mixed
            : paidCard > 0 ? PosPaymentMethod.Card
            : PosPaymentMethod.Cash;

        return new PosSaleDto
        {
            ClientSaleId = clientSaleId ?? Guid.NewGuid(),
            OccurredAt = occurredAt ?? DateTime.UtcNow,
            CustomerId = customerId,
            CashierUserId = ctx.CashierUserId,
            RetailPointId = ctx.RetailPointId,
            CashShiftId = ctx.CashShiftId,
            IsReturn = isReturn,
            ReferenceSaleId = referenceSaleId,
            Payment = (int)payment,
            PaidCash = paidCash,
            PaidCard = paidCard,
            Notes = notes,
            Lines = lines.Select((l, i) => new PosSaleLineDto
            {
                // Скидка строки: собственная + распределённая доля скидки на чек.
                ProductId = l.ProductId, Quantity = l.Quantity, UnitPrice = l.UnitPrice,
                Discount = distributed[i], VatPercent = l.VatPercent,
            }).ToList(),
        };
    }

    /// <summary>
    /// Распределение скидки на чек по строкам пропорционально сумме строки;
    /// остаток округления уходит на последнюю строку с положительной суммой.
    /// </summary>
    private static decimal[] DistributeCartDiscount(IReadOnlyList<CartLine> lines, decimal cartDiscount)
    {
        var shares = lines.Select(l => l.Discount).ToArray();
        if (cartDiscount <= 0 || lines.Count == 0) return shares;
        var total = lines.Sum(l => l.LineTotal);
        // With no positive total there is nothing to share in proportion to, so only the lines'
        // own discounts are returned.
        if (total <= 0) return shares;

        var assigned = 0m;
        var target = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            // Lines with zero or negative totals take no part of the cart discount and cannot
            // become the line that absorbs the remainder.
            if (lines[i].LineTotal <= 0) continue;
            // Each positive line gets its proportional share rounded to kopecks, e.g. a 100.00
            // discount over lines of 10 and 20 gives 33.33 and 66.67.
            var part = decimal.Round(cartDiscount * lines[i].LineTotal / total, 2);
            shares[i] += part; assigned += part; target = i;
        }
        // Rounding can leave the sum of parts off by a kopeck or so; the difference goes to the
        // last positive line so that the shares add up exactly to the cart discount.
        if (target >= 0 && assigned != cartDiscount)
            shares[target] += cartDiscount - assigned; // копейка округления
        return shares;
    }
}
