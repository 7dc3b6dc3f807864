namespace rennevex.Shared.Pos.V1;

/// <summary>
/// Server dan POS'ga keladigan to'liq katalog paketi (sinxronizatsiya).
/// </summary>
public record PosSyncResponse
{
    public required DateTime ServerTime { get; init; }
    public required IReadOnlyList<ProductSyncDto> Products { get; init; }
    public required IReadOnlyList<PriceSyncDto> Prices { get; init; }
    public required IReadOnlyList<StockSyncDto> Stocks { get; init; }
    /// <summary>Kontragentlar ro'yxati.</summary>
    public required IReadOnlyList<CounterpartySyncDto> Counterparties { get; init; }
    /// <summary>O'chirilgan tovarlarning id-lar ro'yxati.</summary>
    public required IReadOnlyList<Guid> DeletedProductIds { get; init; }
    /// <summary>True bo'lganda Stocks to'liq ro'yxat.</summary>
    public bool StocksFullSnapshot { get; init; }
}

/// <summary>POS'dan bitta chek (guid kalit bilan idempotent yuboriladi).</summary>
public record PosSaleDto
{
    /// <summary>
    /// Resending the same ClientSaleId must not record the sale twice, so the register keeps this
    /// value across retries.
    /// </summary>
    public required Guid ClientSaleId { get; init; }
    public required DateTime OccurredAt { get; init; }
    public Guid? CustomerId { get; init; }
    public Guid? CashierUserId { get; init; }

    /// <summary>
    /// Payment is a bare int code, and the split between PaidCash and PaidCard is sent separately.
    /// </summary>
    public required int Payment { get; init; }
    public required decimal PaidCash { get; init; }
    public required decimal PaidCard { get; init; }
    public required IReadOnlyList<PosSaleLineDto> Lines { get; init; }
    public string? Notes { get; init; }
    /// <summary>Savdo nuqtasi ID-si.</summary>
    public Guid? RetailPointId { get; init; }
    /// <summary>Kassa smenasi ID-si.</summary>
    public Guid? CashShiftId { get; init; }
    /// <summary>True - qaytarish.</summary>
    public bool IsReturn { get; init; }
    /// <summary>IsReturn bo'lganda asosiy chek ID-si.</summary>
    public Guid? ReferenceSaleId { get; init; }
}

/// <summary>POS chek pozitsiyasi.</summary>
public record PosSaleLineDto
{
    public required Guid ProductId { get; init; }
    public required decimal Quantity { get; init; }
    public required decimal UnitPrice { get; init; }
    public required decimal Discount { get; init; }
    public decimal VatPercent { get; init; }
}

/// <summary>Bir nechta chekni bitta partiyada yuborish (guid kalit bilan idempotent).</summary>
public record PosSaleBatchDto
{
    /// <summary>
    /// A retried batch reuses this key so the server can recognise it, and it is separate from each
    /// sale's ClientSaleId.
    /// </summary>
    public required Guid IdempotencyKey { get; init; }
    public required IReadOnlyList<PosSaleDto> Sales { get; init; }
}

/// <summary>
/// Server'da e'lon qilingan POS yangilanish ma'lumoti.
/// </summary>
public record PosVersionDto
{
    public required string Version { get; init; }
    public string? WindowsUrl { get; init; }
    public string? LinuxUrl { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// When true, the register is expected to install this version.
    /// </summary>
    public bool Mandatory { get; init; }
}
