namespace rennevex.Shared.Pos.V1;

/// <summary>Карточка товара в пакете синхронизации.</summary>
public record ProductSyncDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public string? Article { get; init; }
    public required IReadOnlyList<string> Barcodes { get; init; }
    public required string UnitCode { get; init; }
    /// <summary>Краткое обозначение единицы; пусто — «шт».</summary>
    public string? UnitShort { get; init; }
    /// <summary>Код упаковки (<c>PosPackaging</c>): 1 штуки, 2 вес, 3 розлив.</summary>
    public required int Packaging { get; init; }
    public decimal VatPercent { get; init; }
    public bool VatEnabled { get; init; }
    public bool IsMarked { get; init; }
    public bool IsArchived { get; init; }
    public required DateTime UpdatedAt { get; init; }
    public bool IsFavorite { get; init; }
    public int FavoriteOrder { get; init; }
}

/// <summary>Цена товара по типу цены; на кассе берутся только системные.</summary>
public record PriceSyncDto
{
    public required Guid ProductId { get; init; }
    public required Guid PriceTypeId { get; init; }
    public string? PriceTypeName { get; init; }
    public bool IsSystem { get; init; }
    public required decimal Amount { get; init; }
    public string? CurrencyCode { get; init; }
    public required DateTime UpdatedAt { get; init; }
}

/// <summary>Остаток товара на момент <see cref="AsOf"/>.</summary>
public record StockSyncDto
{
    public required Guid ProductId { get; init; }
    public required decimal Quantity { get; init; }
    public required DateTime AsOf { get; init; }
}

/// <summary>Контрагент; касса пока получает пустой список.</summary>
public record CounterpartySyncDto;

/// <summary>Коды оплаты <see cref="PosSaleDto.Payment"/> (как в <c>PosPaymentMethod</c>).</summary>
public static class PosSalePayment
{
    public const int Cash = 0, Card = 1, BankTransfer = 2, Bonus = 3, Mixed = 99;
}
