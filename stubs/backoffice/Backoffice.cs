// Stand-in for the back-office server: its state (catalogue, stock, users, tokens, sales, shifts), kept in memory.
using System.Security.Cryptography;
using rennevex.Pos.Core.Logic;
using rennevex.Pos.Core.Sync;
using rennevex.Shared.Pos.V1;

namespace rennevex.Stubs.Backoffice;

public sealed record SeedUser(Guid Id, string Login, string Password, string? Pin, string DisplayName, string Email,
    string[] Roles, Dictionary<string, bool> Permissions, Guid[] RetailPointIds);
public sealed record SeedAccount(Guid Id, string Name, int Kind, Guid? StoreId, bool IsActive, bool Shift);
public sealed record SeedPriceType(Guid Id, string Name);
public sealed record SeedProduct(Guid Id, string Name, string? Article, string[] Barcodes, string UnitCode, string? UnitShort,
    int Packaging, decimal VatPercent, decimal? Price, decimal Stock, bool IsFavorite = false, int FavoriteOrder = 0);
public sealed record Seed(Guid OrgId, SeedPriceType PriceType, string CurrencyCode, List<RetailPointDto> RetailPoints,
    List<SeedUser> Users, List<SeedAccount> MoneyAccounts, List<SeedProduct> Products);

/// <summary>A recorded sale or return; Cash/Card are the net amounts (change already given back).</summary>
public sealed record Sale(Guid Id, string Number, PosSaleDto Dto, decimal Cash, decimal Card);

public sealed class Shift
{
    public required ShiftDto Dto { get; init; }
    public required Guid OpenedBy { get; init; }
    public required DateTime OpenedAt { get; init; }
    public bool Closed;
    public decimal? ActualCash;
    public decimal DrawerIn, DrawerOut;
}

/// <summary>Everything the server knows; every public member takes the one lock.</summary>
public sealed class Backoffice(Seed seed, TimeSpan accessLifetime, int pinMaxAttempts, TimeSpan pinLock)
{
    /// <summary>DrawerBody.Direction: 1 — внесение (cash put in), 2 — изъятие (cash taken out).</summary>
    public const int DrawerIn = 1, DrawerOut = 2;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, (SeedProduct P, DateTime UpdatedAt)> _products =
        seed.Products.ToDictionary(p => p.Id, p => (p, DateTime.UtcNow));
    private readonly Dictionary<Guid, (decimal Qty, DateTime AsOf)> _stock =
        seed.Products.ToDictionary(p => p.Id, p => (p.Stock, DateTime.UtcNow));
    private readonly Dictionary<string, (Guid User, DateTime Expires)> _access = new();
    private readonly Dictionary<string, Guid> _refresh = new();
    private readonly Dictionary<Guid, (int Failures, DateTime LockedUntil)> _pinFailures = new();
    private readonly List<Sale> _sales = new();
    private readonly Dictionary<Guid, PosSaleBatchResponse> _batches = new();
    private readonly List<Shift> _shifts = new();

    // ---------------- tokens ----------------

    public SeedUser? UserByLogin(string login, string password) =>
        seed.Users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase) && u.Password == password);

    /// <summary>PIN grant: null user with the error code the till matches by prefix.</summary>
    public (SeedUser? User, string? Error) UserByPin(Guid point, string pin)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            _pinFailures.TryGetValue(point, out var f);
            if (f.LockedUntil > now) return (null, $"pin_locked: слишком много неверных попыток, повторите после {f.LockedUntil:HH:mm:ss} UTC");
            var holders = seed.Users.Where(u => !string.IsNullOrEmpty(u.Pin) && u.Pin == pin).ToList();
            if (holders.Count == 0)
            {
                var failures = f.Failures + 1;
                _pinFailures[point] = failures >= pinMaxAttempts ? (0, now + pinLock) : (failures, default);
                return (null, "pin_invalid: неверный PIN");
            }
            _pinFailures.Remove(point);
            var user = holders.FirstOrDefault(u => u.RetailPointIds.Contains(point));
            return user is null ? (null, "pin_not_assigned: кассир не назначен на эту точку") : (user, null);
        }
    }

    public (string Access, string Refresh, int ExpiresIn) Issue(Guid userId)
    {
        lock (_gate)
        {
            var access = NewToken();
            var refresh = NewToken();
            _access[access] = (userId, DateTime.UtcNow + accessLifetime);
            _refresh[refresh] = userId;
            return (access, refresh, (int)accessLifetime.TotalSeconds);
        }
    }

    /// <summary>The refresh token is used up: a new pair comes back, or null for an unknown token.</summary>
    public (string Access, string Refresh, int ExpiresIn)? Rotate(string refreshToken)
    {
        lock (_gate)
            return _refresh.Remove(refreshToken, out var userId) ? Issue(userId) : null;
    }

    public SeedUser? UserByAccessToken(string token)
    {
        lock (_gate)
            return _access.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow
                ? seed.Users.FirstOrDefault(u => u.Id == t.User) : null;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    // ---------------- catalogue ----------------

    public PosSyncResponse Sync(DateTime? since)
    {
        lock (_gate)
        {
            var products = _products.Values.Where(x => since is null || x.UpdatedAt > since).ToList();
            return new PosSyncResponse
            {
                ServerTime = DateTime.UtcNow,
                Products = products.Select(x => new ProductSyncDto
                {
                    Id = x.P.Id, Name = x.P.Name, Article = x.P.Article, Barcodes = x.P.Barcodes,
                    UnitCode = x.P.UnitCode, UnitShort = x.P.UnitShort, Packaging = x.P.Packaging,
                    VatPercent = x.P.VatPercent, VatEnabled = x.P.VatPercent > 0, UpdatedAt = x.UpdatedAt,
                    IsFavorite = x.P.IsFavorite, FavoriteOrder = x.P.FavoriteOrder,
                }).ToList(),
                Prices = products.Where(x => x.P.Price is not null).Select(x => new PriceSyncDto
                {
                    ProductId = x.P.Id, PriceTypeId = seed.PriceType.Id, PriceTypeName = seed.PriceType.Name,
                    IsSystem = true, Amount = x.P.Price!.Value, CurrencyCode = seed.CurrencyCode, UpdatedAt = x.UpdatedAt,
                }).ToList(),
                Stocks = _stock.Where(s => since is null || s.Value.AsOf > since)
                    .Select(s => new StockSyncDto { ProductId = s.Key, Quantity = s.Value.Qty, AsOf = s.Value.AsOf }).ToList(),
                Counterparties = [],
                DeletedProductIds = [],
                StocksFullSnapshot = since is null,
            };
        }
    }

    public QuickCreatedProductDto QuickCreate(QuickCreateProductBody b)
    {
        var p = new SeedProduct(Guid.NewGuid(), b.Name.Trim(), null, string.IsNullOrWhiteSpace(b.Barcode) ? [] : [b.Barcode.Trim()],
            b.Weighed ? "166" : "796", b.Weighed ? "кг" : "шт", b.Weighed ? 2 : 1, 12, b.SalePrice, 0);
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            _products[p.Id] = (p, now);
            _stock[p.Id] = (0, now);
        }
        return new QuickCreatedProductDto(p.Id, p.Name, p.UnitShort!, p.Packaging,
            p.Barcodes.Select(c => new QuickBarcodeDto(c)).ToList(),
            p.Price is { } price ? [new QuickPriceDto(price)] : []);
    }

    // ---------------- sales and returns ----------------

    public PosSaleBatchResponse AcceptSales(PosSaleBatchDto batch)
    {
        lock (_gate)
        {
            if (_batches.TryGetValue(batch.IdempotencyKey, out var cached)) return cached with { ReplayedFromCache = true };
            var accepted = new List<PosSaleAcceptedDto>();
            var failed = new List<PosSaleFailedDto>();
            foreach (var s in batch.Sales)
            {
                // A sale already stored (an earlier batch carried it) is answered as accepted, not stored twice.
                var sale = _sales.FirstOrDefault(x => x.Dto.ClientSaleId == s.ClientSaleId);
                var (error, field) = sale is null ? Validate(s) : (null, null);
                if (error is not null) { failed.Add(new() { ClientSaleId = s.ClientSaleId, Error = error, Field = field }); continue; }
                sale ??= Record(s);
                accepted.Add(new() { ClientSaleId = s.ClientSaleId, ServerSaleId = sale.Id, ServerSaleNumber = sale.Number });
            }
            var resp = new PosSaleBatchResponse
            {
                IdempotencyKey = batch.IdempotencyKey, Accepted = accepted, Failed = failed, ReplayedFromCache = false,
            };
            _batches[batch.IdempotencyKey] = resp;
            return resp;
        }
    }

    private (string?, string?) Validate(PosSaleDto s)
    {
        if (s.Lines is not { Count: > 0 }) return ("Чек без позиций", "Lines");
        for (var i = 0; i < s.Lines.Count; i++)
        {
            if (!_products.ContainsKey(s.Lines[i].ProductId)) return ($"Неизвестный товар {s.Lines[i].ProductId}", $"Lines[{i}].ProductId");
            if (s.Lines[i].Quantity <= 0) return ("Количество должно быть больше нуля", $"Lines[{i}].Quantity");
        }
        if (!s.IsReturn) return (null, null);
        var original = _sales.FirstOrDefault(x => x.Id == s.ReferenceSaleId && !x.Dto.IsReturn);
        if (original is null) return ("Возврат: исходный чек не найден", "ReferenceSaleId");
        foreach (var g in s.Lines.GroupBy(l => l.ProductId))
            if (g.Sum(l => l.Quantity) > Returnable(original, g.Key))
                return ($"Возврат больше проданного: {_products[g.Key].P.Name}", "Lines");
        return (null, null);
    }

    private Sale Record(PosSaleDto s)
    {
        var total = decimal.Round(s.Lines.Sum(l => l.Quantity * l.UnitPrice - l.Discount), 2);
        var card = Math.Min(s.PaidCard, total);
        var sale = new Sale(Guid.NewGuid(), (_sales.Count + 1).ToString(), s, total - card, card);
        _sales.Add(sale);
        var now = DateTime.UtcNow;
        foreach (var l in s.Lines)
            _stock[l.ProductId] = ((_stock.TryGetValue(l.ProductId, out var st) ? st.Qty : 0) + (s.IsReturn ? l.Quantity : -l.Quantity), now);
        return sale;
    }

    private decimal Sold(Sale sale, Guid productId) => sale.Dto.Lines.Where(l => l.ProductId == productId).Sum(l => l.Quantity);

    private decimal Returned(Sale sale, Guid productId) =>
        _sales.Where(r => r.Dto.IsReturn && r.Dto.ReferenceSaleId == sale.Id).Sum(r => Sold(r, productId));

    private decimal Returnable(Sale sale, Guid productId) => Sold(sale, productId) - Returned(sale, productId);

    /// <summary>A sale (not a return) by its receipt number, with what can still be returned per line.</summary>
    public PosReturnLookupDto? ReturnLookup(string number)
    {
        lock (_gate)
        {
            var sale = _sales.FirstOrDefault(x => x.Number == number.Trim() && !x.Dto.IsReturn);
            if (sale is null) return null;
            // Lines of one product share what is left to return, first line first.
            var left = sale.Dto.Lines.Select(l => l.ProductId).Distinct().ToDictionary(id => id, id => Returned(sale, id));
            return new PosReturnLookupDto
            {
                SaleId = sale.Id, Number = sale.Number, Date = sale.Dto.OccurredAt, Payment = sale.Dto.Payment,
                Lines = sale.Dto.Lines.Select(l =>
                {
                    var p = _products[l.ProductId].P;
                    var returned = Math.Min(left[l.ProductId], l.Quantity);
                    left[l.ProductId] -= returned;
                    return new PosReturnLineDto
                    {
                        ProductId = l.ProductId, Name = p.Name, UnitCode = p.UnitCode, UnitShort = p.UnitShort ?? "шт",
                        Barcode = p.Barcodes.FirstOrDefault(), UnitPrice = l.UnitPrice, SoldQty = l.Quantity,
                        ReturnedQty = returned, ReturnableQty = l.Quantity - returned,
                    };
                }).ToList(),
            };
        }
    }

    // ---------------- shifts ----------------

    public CurrentShiftDto CurrentShift(Guid point, Guid userId)
    {
        lock (_gate)
        {
            var s = _shifts.FirstOrDefault(x => !x.Closed && x.Dto.retailPointId == point);
            return s is null ? new(false, null, null) : new(true, s.Dto, s.OpenedBy == userId);
        }
    }

    public (OpenShiftResultDto? Result, string? Error) OpenShift(OpenShiftBody b, Guid userId)
    {
        lock (_gate)
        {
            if (_shifts.FirstOrDefault(x => !x.Closed && x.Dto.retailPointId == b.RetailPointId) is { } open)
                return (null, $"На точке уже открыта смена {open.Dto.number}");
            var now = DateTime.UtcNow;
            var dto = new ShiftDto(Guid.NewGuid(), $"С-{now.Year}-{_shifts.Count + 1:000000}", b.RetailPointId,
                b.CashAccountId, b.AcquiringAccountId, b.OpeningFloat);
            _shifts.Add(new Shift { Dto = dto, OpenedBy = userId, OpenedAt = now });
            return (new OpenShiftResultDto(dto.id, dto.number), null);
        }
    }

    public Shift? FindShift(Guid id)
    {
        lock (_gate) return _shifts.FirstOrDefault(x => x.Dto.id == id);
    }

    /// <summary>False when the shift is already closed.</summary>
    public bool Drawer(Shift s, DrawerBody b)
    {
        lock (_gate)
        {
            if (s.Closed) return false;
            if (b.Direction == DrawerIn) s.DrawerIn += b.Amount;
            else s.DrawerOut += b.Amount;
            return true;
        }
    }

    public ShiftReportDto Report(Shift s)
    {
        lock (_gate)
        {
            var mine = _sales.Where(x => x.Dto.CashShiftId == s.Dto.id).ToList();
            var sales = mine.Where(x => !x.Dto.IsReturn).ToList();
            var returns = mine.Where(x => x.Dto.IsReturn).ToList();
            var salesCash = sales.Sum(x => x.Cash);
            var returnsCash = returns.Sum(x => x.Cash);
            var expected = ShiftMath.ExpectedCash(s.Dto.openingFloat, salesCash, returnsCash, s.DrawerIn, s.DrawerOut);
            var byProduct = mine.SelectMany(x => x.Dto.Lines.Select(l => (x.Dto.IsReturn, l)))
                .GroupBy(x => x.l.ProductId)
                .Select(g => new ShiftProductRow(_products[g.Key].P.Name,
                    g.Where(x => !x.IsReturn).Sum(x => x.l.Quantity),
                    g.Where(x => !x.IsReturn).Sum(x => decimal.Round(x.l.Quantity * x.l.UnitPrice - x.l.Discount, 2)),
                    g.Where(x => x.IsReturn).Sum(x => x.l.Quantity),
                    g.Where(x => x.IsReturn).Sum(x => decimal.Round(x.l.Quantity * x.l.UnitPrice - x.l.Discount, 2))))
                .OrderBy(r => r.name).ToList();
            return new ShiftReportDto(s.Dto.number, s.Dto.openingFloat,
                new ShiftSales(salesCash, sales.Sum(x => x.Card)),
                new ShiftSales(returnsCash, returns.Sum(x => x.Card)),
                expected, s.ActualCash,
                s.ActualCash is { } actual ? ShiftMath.CashDifference(actual, expected) : 0m,
                byProduct,
                overLimit24h: !s.Closed && DateTime.UtcNow - s.OpenedAt > TimeSpan.FromHours(24),
                drawer: new ShiftDrawer(s.DrawerIn, s.DrawerOut));
        }
    }

    /// <summary>Null when the shift is already closed.</summary>
    public CloseShiftResultDto? Close(Shift s, CloseShiftBody b)
    {
        lock (_gate)
        {
            if (s.Closed) return null;
            var expected = Report(s).expectedCash;
            s.Closed = true;
            s.ActualCash = b.ActualCash;
            return new CloseShiftResultDto(expected, ShiftMath.CashDifference(b.ActualCash, expected));
        }
    }
}
