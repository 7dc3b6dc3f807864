namespace rennevex.Pos.Core.Models;

/// <summary>
/// Товар для кассы. ВСЕГДА ссылается на товар из <b>общего справочника</b>
/// (та же таблица Products, что у производства/накладных/склада) — отдельной
/// касса-таблицы нет. Id = Products.Id; снимок кладём в чек, чтобы он не
/// менялся от последующих изменений в справочнике.
/// </summary>
public sealed class PosProduct
{
    public required Guid Id { get; init; }               // = Products.Id, общий справочник
    public required string Name { get; init; }
    public string? Article { get; init; }                // Артикул — вторичный код ввода
    /// <summary>
    /// A list, so one product can match several scanned codes.
    /// </summary>
    public required IReadOnlyList<string> Barcodes { get; init; }
    public required string UnitCode { get; init; }       // ОКЕИ ("796" шт, "166" кг, "006" м, "112" л)
    public string UnitShort { get; init; } = "шт";
    public required PosPackaging Packaging { get; init; }
    public required decimal VatPercent { get; init; }    // из справочника Товаров (НДС из блока «Товары»)
    public required bool VatEnabled { get; init; }
    public required decimal Price { get; init; }
    public bool IsArchived { get; init; }
    public bool IsFavorite { get; init; }

    /// <summary>
    /// Only the Weight packaging counts as weighed; every other packaging is sold as a piece-count
    /// line in the cart.
    /// </summary>
    public bool IsWeighed => Packaging == PosPackaging.Weight;

    /// <summary>Цена/₸ для отображения (за шт или за ед. веса).</summary>
    public string PriceText => IsWeighed ? $"{Price:N0} ₸/{UnitShort}" : $"{Price:N0} ₸";
}
