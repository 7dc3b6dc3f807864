namespace rennevex.Pos.Core.Logic;

/// <summary>Итоги чека: промежуточная сумма · скидка · итого · НДС. Идемпотентное сравнение (record struct equality).</summary>
public readonly record struct CartTotals(
    decimal Subtotal,        // Сумма = Σ UnitPrice × Quantity без скидок
    decimal LineDiscounts,   // Скидки в строках = Σ строковых скидок
    decimal CartDiscount,    // Скидка на чек
    decimal Total,           // = ИТОГО = Σ LineTotal − CartDiscount
    decimal Vat,             // НДС = Σ выделенного НДС (LineTotal за вычетом доли скидки на чек × r / (100 + r)) по ставке товара; 0 при ставке ≤ 0
    int LineCount,
    decimal Quantity);       // Количество = Σ Quantity

/// <summary>Корзина. Все суммы — копейки-точные Decimal, НДС включён в цену.</summary>
public sealed class Cart
{
    private readonly List<Models.CartLine> _lines = new();

    public IReadOnlyList<Models.CartLine> Lines => _lines;
    public decimal CartDiscount { get; private set; }

    public bool IsEmpty => _lines.Count == 0;

    /// <summary>
    /// Добавить товар (штрихкод/поиск). Для штучного qty — добавляемое количество,
    /// для весового = взвешенное количество > 0. Одинаковые штучные
    /// товары без скидки в строке сливаются в одну строку (с ценой с этикетки — только по той же цене).
    /// </summary>
    public Models.CartLine AddProduct(Models.PosProduct p, decimal qty = 1m, decimal? priceOverride = null)
    {
        if (p.IsWeighed)
        {
            // A weighed line has no meaning without a positive weight, so zero or negative is
            // refused before anything is added.
            if (qty <= 0) throw new ArgumentException("Для весового товара нужен вес > 0", nameof(qty));
            var line = new Models.CartLine
            {
                ProductId = p.Id,
                Name = p.Name,
                UnitCode = p.UnitCode,
                UnitShort = p.UnitShort,
                IsWeighed = true,
                UnitPrice = priceOverride ?? p.Price,
                Quantity = qty,
                VatPercent = p.VatEnabled ? p.VatPercent : 0m,
            };
            // Weighed goods are never merged: each weighing makes its own line even for the same
            // product.
            _lines.Add(line);
            return line;
        }
        // Only a piece line with no discount is merged; a discounted line stays separate so its
        // discount is not spread over the added quantity. An override price merges only into a line
        // at that price, so the added units are charged at their own price.
        var existing = _lines.FirstOrDefault(l => l.ProductId == p.Id && !l.IsWeighed && l.Discount == 0
            && (priceOverride is null || l.UnitPrice == priceOverride));
        if (existing is not null)
        {
            // qty is not checked here, so a zero or negative value changes the quantity of the
            // existing line.
            existing.Quantity += qty;
            return existing;
        }
        var fresh = new Models.CartLine
        {
            ProductId = p.Id,
            Name = p.Name,
            UnitCode = p.UnitCode,
            UnitShort = p.UnitShort,
            IsWeighed = false,
            UnitPrice = priceOverride ?? p.Price,
            Quantity = qty,
            VatPercent = p.VatEnabled ? p.VatPercent : 0m,
        };
        _lines.Add(fresh);
        return fresh;
    }

    public void SetQuantity(Models.CartLine line, decimal qty)
    {
        // Zero or less removes the line instead of keeping an empty one.
        if (qty <= 0) { _lines.Remove(line); return; }
        line.Quantity = qty;
    }

    public void SetLineDiscount(Models.CartLine line, decimal discount)
        => line.Discount = Math.Clamp(discount, 0m, decimal.Round(line.UnitPrice * line.Quantity, 2));

    public void SetCartDiscount(decimal discount)
        => CartDiscount = Math.Clamp(discount, 0m, SumLineTotals());

    public void Remove(Models.CartLine line) => _lines.Remove(line);

    public void Clear()
    {
        _lines.Clear();
        CartDiscount = 0m;
    }

    private decimal SumLineTotals() => _lines.Sum(l => l.LineTotal);

    public CartTotals Totals()
    {
        // Rounded once over the unrounded sum, so it can differ by a kopeck from the sum of the
        // rounded line amounts.
        var subtotal = decimal.Round(_lines.Sum(l => l.UnitPrice * l.Quantity), 2);
        var lineDiscounts = _lines.Sum(l => l.Discount);
        // Clamped again because lines may have shrunk after the cart discount was set.
        var lineTotals = SumLineTotals();
        var cartDiscount = Math.Min(CartDiscount, lineTotals);
        var total = Math.Max(0m, decimal.Round(lineTotals - cartDiscount, 2));
        // VAT is taken from the amount actually paid: each line loses its share of the cart discount.
        var paidShare = lineTotals > 0 ? (lineTotals - cartDiscount) / lineTotals : 0m;
        var vat = decimal.Round(
            _lines.Sum(l => l.VatPercent <= 0 ? 0m : l.LineTotal * paidShare * l.VatPercent / (100m + l.VatPercent)), 2);

        return new CartTotals(subtotal, lineDiscounts, cartDiscount, total, vat, _lines.Count, _lines.Sum(l => l.Quantity));
    }

    /// <summary>Снимок корзины для «Удерживания» и нескольких корзин кассира.</summary>
    public CartSnapshot Snapshot() => new(_lines.Select(Clone).ToList(), CartDiscount);

    public void Restore(CartSnapshot snapshot)
    {
        _lines.Clear();
        // Copied on restore as well, so the same snapshot can be restored more than once.
        _lines.AddRange(snapshot.Lines.Select(Clone));
        CartDiscount = snapshot.CartDiscount;
    }

    private static Models.CartLine Clone(Models.CartLine l) => new()
    {
        ProductId = l.ProductId, Name = l.Name, UnitCode = l.UnitCode, UnitShort = l.UnitShort,
        IsWeighed = l.IsWeighed, UnitPrice = l.UnitPrice, Quantity = l.Quantity,
        Discount = l.Discount, VatPercent = l.VatPercent,
    };
}
