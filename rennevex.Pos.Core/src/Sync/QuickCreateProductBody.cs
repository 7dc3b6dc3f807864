namespace rennevex.Pos.Core.Sync;

/// <summary>Body for creating a product from the till.</summary>
public record QuickCreateProductBody(string Name, string Barcode, decimal? SalePrice, bool Weighed = false);
