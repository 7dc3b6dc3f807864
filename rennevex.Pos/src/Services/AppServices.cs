/*
 * Builds the till's shared services once: a local store file, an HTTP client for login, a token
 * store chosen by OS, and scale and weighted-barcode settings read back from the store's key-value
 * entries. A saved session, if one loads, wires the server API client and sync at startup; a later
 * login calls ConfigureApi to do the same. The API client's handler reads the access token from
 * Session on every request and calls RefreshSessionAsync on a 401, which updates Session and the
 * saved tokens under a lock. SetScale persists scale choices so the next start can reconnect them.
 */
using System.IO;
using System.Net;
using rennevex.Pos.Core.Auth;
using rennevex.Pos.Core.Data;
using rennevex.Pos.Core.Sync;
using rennevex.Pos.Hardware;
using Refit;

namespace rennevex.Pos.Services;

/// <summary>Общие сервисы кассы: хранилище, авторизация, синхронизация, железо. Singleton жизни окна.</summary>
public sealed class AppServices
{
    /// <summary>
    /// Backing field for Checkout; stays null until Checkout is first read, so constructing the
    /// services never builds a CheckoutService.
    /// </summary>
    private CheckoutService? _checkout;

    public PosStore Store { get; }
    public HttpClient Http { get; }
    public AuthService Auth { get; }
    public ITokenStore Tokens { get; }
    /// <summary>
    /// The API handler reads Session?.AccessToken on each request, so replacing the session or its
    /// token takes effect on the next call without rebuilding the client.
    /// </summary>
    public PosSession? Session { get; set; }
    /// <summary>
    /// Null until ConfigureApi runs, which happens only with a session loaded at startup or passed
    /// in later; the test constructor never sets it.
    /// </summary>
    public IServerApi? Api { get; private set; }
    public SyncService? Sync { get; private set; }

    /// <summary>Кассовые операции (чек→оплата→очередь) — собираются лениво.</summary>
    public CheckoutService Checkout => _checkout ??= new CheckoutService(this);

    /// <summary>Принтер чеков: по умолчанию PDF-принтер.</summary>
    public IReceiptPrinter Printer { get; set; } = new PdfReceiptPrinter();

    /// <summary>Весы: по умолчанию ручной ввод кг; подключённые весы задаются через SetScale.</summary>
    public IScale Scale { get; set; } = new ManualScale();

    /// <summary>Фискализация: по умолчанию заглушка.</summary>
    public IFiscalProvider Fiscal { get; } = new NullFiscalProvider();

    /// <summary>Монитор весов: фоновое чтение веса с текущих весов.</summary>
    public Core.Hardware.ScaleMonitor Scales { get; } = new(AppendScaleLog);

    /// <summary>Настройки разбора весовых штрихкодов.</summary>
    public rennevex.Shared.Barcodes.WeightedBarcodeSettings WeightedSettings { get; set; }
        = rennevex.Shared.Barcodes.WeightedBarcodeSettings.Default;

    /// <summary>
    /// Lets only one token refresh run at a time; concurrent 401s wait here and then find the
    /// already-updated token in RefreshSessionAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public AppServices()
    {
        // Per-user application data folder; the Create option makes it if absent, and the
        // subfolder is created right after.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "food-market-pos");
        Directory.CreateDirectory(root);

        Store = new PosStore(Path.Combine(root, "catalog.db"));
        // This client carries no auth header and is the one handed to AuthService; its handler
        // from NewHandler adds decompression.
        Http = new HttpClient(NewHandler())
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        Auth = new AuthService(Http);
        // On Windows tokens go to the DPAPI-backed store, elsewhere to the plain file store, both
        // at the same default path.
        Tokens = OperatingSystem.IsWindows()
            ? new DpapiTokenStore(FileTokenStore.DefaultPath())
            : new FileTokenStore(FileTokenStore.DefaultPath());

        // A session saved by an earlier run restores the API and sync without a new login; a null
        // result leaves Api and Sync null.
        Session = Tokens.Load();
        if (Session is not null)
            ConfigureApi(Session);

        RestoreScaleFromSettings();
        // Весовые этикетки: ключи категории BarcodeSettings из kv; без записей — включены, префиксы по умолчанию.
        WeightedSettings = rennevex.Shared.Barcodes.WeightedBarcodeSettings.Create(
            Store.GetKv("BarcodeSettings.Enabled") != "false", Store.GetKv("BarcodeSettings.WeightPrefixes") ?? "",
            Store.GetKv("BarcodeSettings.PricePrefixes") ?? "", int.TryParse(Store.GetKv("BarcodeSettings.CodeDigits"), out var d) ? d : 5);
    }

    /// <summary>Сервисы поверх готового хранилища, без сохранения токенов на диск (тесты).</summary>
    public AppServices(PosStore store)
    {
        // Test constructor: tokens stay in memory, and session loading, scale restore and
        // weighted-settings loading are skipped, so Api and Sync stay null and WeightedSettings
        // keeps its default.
        Store = store;
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        Auth = new AuthService(Http);
        Tokens = new InMemoryTokenStore();
    }

    /// <summary>
    /// Static so the Scales field initializer can pass AppendScaleLog before any constructor runs;
    /// it uses the same folder as the main constructor.
    /// </summary>
    private static readonly string ScaleLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "food-market-pos", "scale.log");

    private static void AppendScaleLog(string msg)
    {
        // Any I/O error is swallowed so logging can never throw into the scale monitor or
        // autodiscovery that call it.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ScaleLogPath)!);
            File.AppendAllText(ScaleLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Переподключить весы по настройкам из БД (если порт сохранён).</summary>
    public void RestoreScaleFromSettings()
    {
        try
        {
            // No saved port means no scale was set, so the manual-entry default stays.
            var port = Store.GetKv("scale_port");
            if (string.IsNullOrWhiteSpace(port)) return;
            // Missing or non-numeric baud falls back to 57600; an unparsable protocol falls back
            // to the enum's default value.
            var baud = int.TryParse(Store.GetKv("scale_baud"), out var b) ? b : 57600;
            var proto = Enum.TryParse<Core.Hardware.ScaleProto>(Store.GetKv("scale_proto"), out var p)
                ? p : default;
            // SetScale writes the same three values back to the store.
            SetScale(port, baud, proto);
        }
        catch { /* тихо: весы не настроены */ }
    }

    /// <summary>Подключить весы на COM-порту и сохранить настройки.</summary>
    public void SetScale(string port, int baud, Core.Hardware.ScaleProto proto)
    {
        // The monitor's reader closes over this instance, so each SetScale call replaces Scale and
        // the reader together.
        var scale = new ComScale(port, baud, proto);
        Scale = scale;
        Scales.SetReader(ct => scale.ReadWeightKgAsync(ct), scale.Name);
        // Settings are saved last, so a throwing ComScale constructor leaves the old scale and the
        // stored settings unchanged.
        Store.SetKv("scale_port", port);
        Store.SetKv("scale_baud", baud.ToString());
        Store.SetKv("scale_proto", proto.ToString());
    }

    /// <summary>Найти весы авто-подбором и подключить найденные.</summary>
    public async Task<bool> DiscoverScaleAsync(CancellationToken ct = default)
    {
        var result = await Core.Hardware.ScaleAutodiscovery.DiscoverAsync(AppendScaleLog, ct: ct);
        // Nothing found returns false and leaves the current scale in place.
        if (result.Device is null) return false;
        SetScale(result.Device.Port, result.Device.Baud, result.Device.Proto);
        return true;
    }

    /// <summary>Настроить клиент API и синхронизацию под сессию.</summary>
    public void ConfigureApi(PosSession session)
    {
        Session = session;
        // Each call builds a new client; the token getter and refresh delegate read Session at
        // request time, so they follow later refreshes.
        var http = new HttpClient(new AuthHeaderHandler(() => Session?.AccessToken, RefreshSessionAsync, NewHandler()))
        {
            // A server URL ending in '/' loses it before becoming the base address.
            BaseAddress = new Uri(session.ServerUrl.TrimEnd('/')),
            Timeout = TimeSpan.FromSeconds(30),
        };
        Api = RestService.For<IServerApi>(http);
        // Sync is rebuilt over the new Api so it does not keep a client bound to the previous
        // server.
        Sync = new SyncService(Store, Api);
    }

    /// <summary>Сеанс потерян: обновить токен нельзя, нужен повторный вход.</summary>
    public event Action<string>? SessionLost;

    /// <summary>
    /// Refresh callback for AuthHeaderHandler: true makes it retry with the current token, false
    /// makes it return the original 401.
    /// </summary>
    private async Task<bool> RefreshSessionAsync(string? failedToken)
    {
        await _refreshLock.WaitAsync();
        try
        {
            var s = Session;
            // Without a session or a refresh token there is nothing to renew.
            if (s is null || string.IsNullOrEmpty(s.RefreshToken)) return false;
            // токен уже обновлён параллельным запросом
            if (s.AccessToken != failedToken) return true;

            // Uses the session's own server URL; an AuthException from here ends the session
            // below.
            var tokens = await Auth.RefreshAsync(s.ServerUrl, s.RefreshToken);
            s.AccessToken = tokens.AccessToken;
            // An empty refresh token in the reply keeps the old one.
            if (!string.IsNullOrEmpty(tokens.RefreshToken))
                s.RefreshToken = tokens.RefreshToken;
            // Saving lets the refreshed tokens survive a restart.
            Tokens.Save(s);
            return true;
        }
        catch (AuthException)
        {
            SessionLost?.Invoke("Сеанс завершён: учётная запись отключена или вход отозван. Войдите снова.");
            return false;
        }
        catch
        {
            // Any other exception returns false without raising SessionLost.
            return false;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Each call gives a client its own handler, with gzip, deflate and Brotli decompression.
    /// </summary>
    private static HttpClientHandler NewHandler() => new()
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
    };
}
