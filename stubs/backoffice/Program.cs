// Stand-in for the back-office server: the HTTP routes the till calls (/connect/token and every IServerApi route).
// Start: dotnet run --project stubs/backoffice -- --urls http://127.0.0.1:5080
// Settings (command line --Stub:Name=value or env Stub__Name): AccessTokenSeconds (300), PinMaxAttempts (5),
// PinLockSeconds (300), Version (1.0.0), VersionNotes, VersionMandatory, WindowsUrl, LinuxUrl, Seed (path of seed.json).
using System.Globalization;
using System.Text.Json;
using rennevex.Pos.Core.Sync;
using rennevex.Shared.Mobile.V1;
using rennevex.Shared.Pos.V1;
using rennevex.Stubs.Backoffice;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

// Loopback only: a wildcard or any other host is refused.
var urls = cfg["urls"] ?? "http://127.0.0.1:5080";
foreach (var u in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
    if (!new Uri(u.Replace('*', 'x').Replace('+', 'x')).IsLoopback)
        throw new InvalidOperationException($"Stand-in listens on loopback only, not {u}");
builder.WebHost.UseUrls(urls);

var seedPath = cfg["Stub:Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;
var bo = new Backoffice(seed,
    TimeSpan.FromSeconds(cfg.GetValue("Stub:AccessTokenSeconds", 300)),
    cfg.GetValue("Stub:PinMaxAttempts", 5),
    TimeSpan.FromSeconds(cfg.GetValue("Stub:PinLockSeconds", 300)));

var app = builder.Build();

// ---------------- /connect/token: grants password, pin, refresh_token ----------------

app.MapPost("/connect/token", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return TokenError("invalid_request", "Ожидается форма application/x-www-form-urlencoded.");
    var f = await req.ReadFormAsync();
    switch (f["grant_type"].ToString())
    {
        case "password":
            var user = bo.UserByLogin(f["username"].ToString(), f["password"].ToString());
            return user is null ? TokenError("invalid_grant", "Неверный логин или пароль.") : Tokens(bo.Issue(user.Id));
        case "pin":
            if (!Guid.TryParse(f["retail_point_id"], out var point)) return TokenError("invalid_request", "Не задана точка продаж (retail_point_id).");
            var (cashier, error) = bo.UserByPin(point, f["pin"].ToString());
            return cashier is null ? TokenError("invalid_grant", error!) : Tokens(bo.Issue(cashier.Id));
        case "refresh_token":
            var pair = bo.Rotate(f["refresh_token"].ToString());
            return pair is null ? TokenError("invalid_grant", "Refresh-токен недействителен или уже использован.") : Tokens(pair.Value);
        default:
            return TokenError("unsupported_grant_type", "Поддерживаются grant_type password, pin, refresh_token.");
    }
});

static IResult Tokens((string Access, string Refresh, int ExpiresIn) t) =>
    Results.Json(new { access_token = t.Access, token_type = "Bearer", expires_in = t.ExpiresIn, refresh_token = t.Refresh });

static IResult TokenError(string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: 400);

// ---------------- every /api/ route needs a live access token ----------------

app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api"))
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        var user = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bo.UserByAccessToken(h[7..].Trim()) : null;
        if (user is null)
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = "Bearer";
            return;
        }
        ctx.Items["user"] = user;
    }
    await next();
});

static SeedUser Me(HttpContext c) => (SeedUser)c.Items["user"]!;
static PagedDto<T> Page<T>(IReadOnlyList<T> all, int? pageSize, int? page) =>
    new(all.Skip(((page ?? 1) - 1) * (pageSize ?? 500)).Take(pageSize ?? 500).ToList(), all.Count);

app.MapGet(MobileContract.GetMe, (HttpContext c) => Me(c) is var u
    ? new MeDto(seed.OrgId, u.Roles, false, u.Login, u.Email, u.Id.ToString(), u.Permissions, u.RetailPointIds, u.DisplayName)
    : null);

// ---------------- catalogue, sales, returns ----------------

// Refit sends since as invariant "MM/dd/yyyy HH:mm:ss" without a zone (the till's last ServerTime, UTC); ISO is taken too.
app.MapGet(PosContract.Sync, (string? since) =>
    since is null ? Results.Ok(bo.Sync(null))
    : DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
        ? Results.Ok(bo.Sync(d))
        : Results.BadRequest($"since: не дата ({since})"));

app.MapPost(PosContract.Sales, (PosSaleBatchDto batch) => bo.AcceptSales(batch));

app.MapGet(PosContract.Version, () => new PosVersionDto
{
    Version = cfg["Stub:Version"] ?? "1.0.0",
    Notes = cfg["Stub:VersionNotes"],
    Mandatory = cfg.GetValue("Stub:VersionMandatory", false),
    WindowsUrl = cfg["Stub:WindowsUrl"],
    LinuxUrl = cfg["Stub:LinuxUrl"],
});

// Refit fills {number} from the parameter of that name even though it is marked [Query]; ?number= is taken as well.
IResult Lookup(string number) => bo.ReturnLookup(number) is { } r ? Results.Ok(r) : Results.NotFound();
app.MapGet(PosContract.GetReturnLookup, (string number) => Lookup(number));
app.MapGet("/api/pos/v1/sales/by-number", (string number) => Lookup(number));

app.MapPost(PosContract.PostProduct, (QuickCreateProductBody b) =>
    string.IsNullOrWhiteSpace(b.Name) ? Results.BadRequest("Укажите название товара") : Results.Ok(bo.QuickCreate(b)));

app.MapGet(PosContract.GetRetailPoints, (int? pageSize, int? page) => Page(seed.RetailPoints, pageSize, page));

app.MapGet(PosContract.GetMoneyAccounts, (int? pageSize, int? page) =>
    Page(seed.MoneyAccounts.Select(a => new MoneyAccountDto(a.Id, a.Name, a.Kind, a.StoreId, a.IsActive)).ToList(), pageSize, page));

// ---------------- shifts ----------------

app.MapGet(PosContract.GetShiftAccounts, () =>
    seed.MoneyAccounts.Where(a => a.Shift && a.IsActive).Select(a => new ShiftAccountDto(a.Id, a.Name, a.Kind, a.StoreId)).ToList());

app.MapGet(PosContract.GetShiftCurrent, (Guid retailPointId, HttpContext c) => bo.CurrentShift(retailPointId, Me(c).Id));

app.MapPost(PosContract.PostShiftOpen, (OpenShiftBody b, HttpContext c) =>
{
    if (seed.RetailPoints.All(p => p.id != b.RetailPointId)) return Results.Problem("Неизвестная точка продаж", statusCode: 400);
    if (seed.MoneyAccounts.All(a => a.Id != b.CashAccountId || a.Kind != 1)) return Results.Problem("Неизвестный наличный счёт", statusCode: 400);
    var (r, error) = bo.OpenShift(b, Me(c).Id);
    return r is null ? Results.Problem(error, statusCode: 409) : Results.Ok(r);
});

app.MapPost(PosContract.PostShiftIdDrawer, (Guid id, DrawerBody b) =>
{
    if (bo.FindShift(id) is not { } s) return Results.NotFound();
    if (b.Amount <= 0) return Results.Problem("Сумма должна быть больше нуля", statusCode: 400);
    if (b.Direction is not (Backoffice.DrawerIn or Backoffice.DrawerOut))
        return Results.Problem("Direction: 1 — внесение, 2 — изъятие", statusCode: 400);
    return bo.Drawer(s, b) ? Results.NoContent() : Results.Problem("Смена закрыта", statusCode: 409);
});

app.MapGet(PosContract.GetShiftIdReport, (Guid id) => bo.FindShift(id) is { } s ? Results.Ok(bo.Report(s)) : Results.NotFound());

app.MapPost(PosContract.PostShiftIdClose, (Guid id, CloseShiftBody b) =>
{
    if (bo.FindShift(id) is not { } s) return Results.NotFound();
    var r = bo.Close(s, b);
    return r is null ? Results.Problem("Смена уже закрыта", statusCode: 409) : Results.Ok(r);
});

app.Run();
