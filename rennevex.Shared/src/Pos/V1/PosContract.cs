namespace rennevex.Shared.Pos.V1;

/// <summary>Маршруты серверного контракта POS (версия v1).</summary>
public static class PosContract
{
    public const string Sync = "/api/pos/v1/sync";
    public const string Sales = "/api/pos/v1/sales";
    public const string Version = "/api/pos/v1/version";
    public const string GetReturnLookup = "/api/pos/v1/sales/by-number/{number}";
    /// <summary>
    /// Catalogue and money routes sit outside the /api/pos/v1 prefix.
    /// </summary>
    public const string PostProduct = "/api/catalog/products/quick";
    public const string GetRetailPoints = "/api/catalog/retail-points";
    public const string GetMoneyAccounts = "/api/money/accounts";
    public const string GetShiftAccounts = "/api/money/shifts/accounts";
    public const string GetShiftCurrent = "/api/money/shifts/current";
    public const string PostShiftOpen = "/api/money/shifts/open";
    public const string PostShiftIdClose = "/api/money/shifts/{id}/close";
    public const string PostShiftIdDrawer = "/api/money/shifts/{id}/drawer";
    public const string GetShiftIdReport = "/api/money/shifts/{id}/report";
}
