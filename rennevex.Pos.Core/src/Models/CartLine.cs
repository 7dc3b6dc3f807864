using System.Globalization;

namespace rennevex.Pos.Core.Models;

/// <summary>
/// Строка чека. Цена/ед. и количество, скидка в строке, ставка НДС товара, флаг весового товара и ЕИ.
/// </summary>
public sealed class CartLine
{
    public required Guid ProductId { get; init; }
    public required string Name { get; init; }
    public required string UnitCode { get; init; }       // ОКЕИ: 796 шт, 166 кг, 006 м, 112 л
    public string UnitShort { get; init; } = "шт";
    public required bool IsWeighed { get; init; }
    public decimal Quantity { get; set; } = 1m;          // штуки — целое; вес/длина — дробное
    public required decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }                // скидка на строку, ₸ (всегда ≥ 0)
    public decimal VatPercent { get; set; }              // из справочника Товаров

    /// <summary>Сумма строки с учётом скидки. Идемпотентно против отрицательной скидки (инвариант: ≥ 0).</summary>
    public decimal LineTotal => Math.Max(0m, decimal.Round(UnitPrice * Quantity, 2) - Discount);

    /// <summary>Подпись «количество»: «×3» для штук, «0,115 кг × 1200 ₸/кг» для весового.</summary>
    public string QuantityText => IsWeighed
        ? $"{Quantity.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU"))} {UnitShort} × {UnitPrice:N0} ₸/{UnitShort}"
        : $"×{Quantity:0}";
}
