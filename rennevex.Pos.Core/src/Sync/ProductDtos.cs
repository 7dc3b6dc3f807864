namespace rennevex.Pos.Core.Sync;

/// <summary>Barcode/Price manage shape-ууд — POS local_barcode/local_price хүснэгтүүдтэй чигээр тааруулав.</summary>
public record QuickBarcodeDto(string code);
/// <summary>
/// A single price amount as sent by the back office; decimal keeps currency values exact when
/// stored locally.
/// </summary>
public record QuickPriceDto(decimal amount);

/// <summary>POST /api/rennevex/quick-create-product — шууд бараа бүртгэл, "Бараа шинээр үүсгэх"
/// QuickCreateModal-аар.</summary>
public record QuickCreatedProductDto(Guid id, string name, string unitName,
    int packaging,
    IReadOnlyList<QuickBarcodeDto> barcodes,
    IReadOnlyList<QuickPriceDto> prices);
