using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Timers;
using rennevex.Pos.Services;

namespace rennevex.Pos.ViewModels;

/// <summary>Корневая ViewModel: шапка с кассиром/сменой/сетью и переключение рабочих страниц.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    [ObservableProperty] private object _currentPage; // SaleViewModel | ShiftViewModel | ReturnViewModel | LoginViewModel

    // Шапка (по ТЗ 7.1: кассир, статус смены, связь).
    [ObservableProperty] private string _cashierName = "—";
    [ObservableProperty] private string _shiftNumber = "смена не открыта";
    [ObservableProperty] private bool _isShiftOpen;
    [ObservableProperty] private string _storeName = "Магазин";
    [ObservableProperty] private string _pointName = "Касса";
    [ObservableProperty] private bool _isOnline = true;

    /// <summary>Дизайн-тайм: витринные значения для превью окна.</summary>
    public MainWindowViewModel()
    {
        CurrentPage = SaleViewModel.Sample();
        CashierName = "Ирина Петрова";
        ShiftNumber = "С-2026-000012 открыта с 09:00";
        IsShiftOpen = true;
        StoreName = "Магазин у дома";
        PointName = "Касса 1";
        NegativeCount = 3; // витринное значение для бейджа минусов
        NegativeListText = "• Сахар-песок 1кг: -2 шт\n• Молоко 2.5% 1л: -1 шт\n• Хлеб «Семейный»: -4 шт\n\nПроведите инвентаризацию по этим товарам.";
        LastSyncAt = DateTime.UtcNow.AddMinutes(-3);
    }

    private readonly AppServices _svc;
    private SaleViewModel _sale;                // создаётся один раз после входа — данные живут при
    private System.Timers.Timer _syncTimer;     // переключении Касса↔Смена

    public MainWindowViewModel(AppServices svc)
    {
        _svc = svc;
        // Если сервер отозвал сессию — на логин с понятным сообщением.
        svc.SessionLost += msg => Dispatcher.UIThread.Post(() =>
        {
            // A null session means a logout or cashier switch already ran, so a repeated
            // SessionLost event does nothing.
            if (_svc.Session is null) return;
            // The timer is stopped before the tokens and session are dropped, so no further sync
            // tick starts for a session that no longer exists.
            _syncTimer?.Stop(); _syncTimer?.Dispose(); _syncTimer = null;
            _svc.Tokens.Clear();
            _svc.Session = null;
            _sale = null;
            ShowLogin();
            // The error is set after ShowLogin, because only then is CurrentPage the new login
            // page.
            if (CurrentPage is LoginViewModel lvm) lvm.ErrorMessage = msg;
        });
        if (svc.Session is not null) StartSession();   // сессия в памяти — сразу в кассу
        else ShowLogin();                              // нет сессии — ввод кода
    }

    private void ShowLogin()
    {
        CashierName = "—";
        ShiftNumber = "вход…";
        CurrentPage = new LoginViewModel(_svc) { OnLoggedIn = StartSession };
    }

    /// <summary>Смена кассира: текущий кассир уходит, на вход встаёт другой —
    /// независимо от того, открыта ли чужая смена.</summary>
    [RelayCommand]
    private void SwitchCashier()
    {
        if (_svc is null || IsPaymentOpen) return;
        // A non-empty receipt blocks the switch, because clearing _sale below would discard it.
        if (_sale is { Lines.Count: > 0 })
        {
            // Не теряем чек в процессе набора — только завершить или отложить.
            _sale.Message = "Сначала завершите или отложите текущий чек, потом меняйте кассира.";
            return;
        }
        _syncTimer?.Stop(); _syncTimer?.Dispose(); _syncTimer = null;
        _svc.Tokens.Clear();
        _svc.Session = null;
        // Dropping _sale makes StartSession build a fresh sale page for the next cashier.
        _sale = null;                   // новый кассир — новая касса
        ShowLogin();
    }

    /// <summary>Завершение входа: вытаскиваем кассира и его смену, открываем кассу, затягиваем
    /// состояние смены с сервера (подголовок покажет номер уже при входе), запускаем авто-синк и
    /// проверяем обновление программы.</summary>
    private void StartSession()
    {
        CashierName = _svc.Session?.CashierName ?? "кассир";
        // Счётчики и бейджи — за кадр, чтобы касса открылась сразу.
        Dispatcher.UIThread.Post(() =>
        {
            if (_svc is null) return;
            var shift = _svc.Checkout.CurrentShift;
            if (shift is not null) { ShiftNumber = shift.Number; IsShiftOpen = true; }
            QueueCount = _svc.Store.PendingCount();
            RefreshNegatives();
            CatalogEmpty = _svc.Store.ProductCount() == 0;
            LastSyncAt = _svc.Store.LastSync();
            RefreshScaleBadge();
        }, DispatcherPriority.Background);
        _ = ResolvePointNameAsync();

        _sale = new SaleViewModel(_svc)
        {
            PaymentRequested = OpenPayment,
            SaleCommitted = _ => RefreshStatus(),
            NavReturnRequested = () => ShowReturnCommand.Execute(null),
            NavShiftRequested = () => ShowShiftCommand.Execute(null),
        };
        CurrentPage = _sale;
        // These three calls are fire-and-forget. Their results arrive later through Dispatcher
        // posts.
        _ = RestoreShiftAsync();          // затянуть состояние уже открытой смены (подголовок и кнопка)
        StartSyncLoop();
        _ = CheckForUpdateAsync();
    }

    private async Task RestoreShiftAsync()
    {
        // RestoreShiftAsync needs both an API client and a retail point in the session. Without
        // them the shift shown is whatever the local checkout state holds.
        if (_svc?.Api is null || _svc.Session?.RetailPointId is not Guid rp) return;
        try
        {
            try
            {
                // MeAsync has its own catch, so a failure to refresh the name still lets the shift
                // request run.
                var me = await _svc.Api.MeAsync();
                if (!string.IsNullOrWhiteSpace(me.displayName) && _svc.Session is { } session)
                {
                    session.CashierName = me.displayName;
                    _svc.Tokens.Save(session);
                    Dispatcher.UIThread.Post(() => CashierName = me.displayName);
                }
            }
            catch { /* имя кассира не критично */ }

            var resp = await _svc.Api.CurrentShiftAsync(rp);
            // An open shift with a body replaces the local shift entirely, and the header follows
            // it.
            if (resp.Content is { open: true, shift: { } sh })
            {
                _svc.Checkout.CurrentShift = new rennevex.Pos.Core.Models.PosShift
                {
                    Id = sh.id,
                    Number = sh.number,
                    RetailPointId = sh.retailPointId,
                    CashAccountId = sh.cashAccountId,
                    AcquiringAccountId = sh.acquiringAccountId,
                    OpeningFloat = sh.openingFloat,
                };
                Dispatcher.UIThread.Post(() => { ShiftNumber = sh.number; IsShiftOpen = true; });
                return;
            }
            // The local shift is cleared only on a successful reply that explicitly says closed.
            // Error replies and exceptions leave the local shift as it is.
            if (resp.IsSuccessStatusCode && resp.Content is { open: false })
            {
                _svc.Checkout.CurrentShift = null;
                Dispatcher.UIThread.Post(() => { ShiftNumber = "смена не открыта"; IsShiftOpen = false; });
            }
        }
        catch { /* нет связи — останется локальное состояние */ }
    }

    /// <summary>Подписать точку её настоящим именем с бэкенда (ключ точки — из сессии),
    /// иначе в шапке остаётся просто «Касса».</summary>
    private async Task ResolvePointNameAsync()
    {
        var pid = _svc?.Session?.RetailPointId;
        if (_svc?.Api is null || pid is null) return;
        try
        {
            var points = await _svc.Api.RetailPointsAsync(200);
            // Only the first 200 points are requested. If this point is not among them, the header
            // keeps its current names.
            var name = points.items.FirstOrDefault(p => p.id == pid.Value)?.name;
            if (!string.IsNullOrWhiteSpace(name))
            {
                PointName = name;
                StoreName = name;
                if (_svc.Session is not null) _svc.Session.StoreName = name;
            }
        }
        catch { /* noop */ }
    }

    private void RefreshNegatives()
    {
        if (_svc is null) return;
        NegativeCount = _svc.Store.NegativeCount();
        var rows = _svc.Store.NegativeStocks(50);
        NegativeListText = rows.Count == 0
            ? "Товаров в минусе нет."
            : string.Join("\n", rows.Select(r => $"• {r.Name}: {r.Quantity:0.###} {r.UnitCode}"))
              + "\n\nПроведите инвентаризацию по этим товарам.";
    }

    // Бейдж товаров в минусе (кликабелен, ведёт в список)
    [ObservableProperty] private int _negativeCount;
    [ObservableProperty] private bool _isNegativeListOpen;
    [ObservableProperty] private string _negativeListText = "";
    public bool HasNegatives => NegativeCount > 0;
    [RelayCommand] private void ToggleNegativeList() => IsNegativeListOpen = !IsNegativeListOpen;


    /// <summary>При сужении окна статус-бейджи шапки укорачивают подписи.</summary>
    [ObservableProperty] private bool _badgesCompact;
    public string NegativeBadge => BadgesCompact ? $"{NegativeCount} в минусе" : $"{NegativeCount} в минусе — нужна инвентаризация";

    // Статус связи/очереди — у пользователя в шапке, не консоль.
    [ObservableProperty] private bool _isSyncing;                 // идёт синк прямо сейчас — без подписи не считаем отвалом
    [ObservableProperty] private DateTime? _lastSyncAt;           // когда последний раз было на связи
    [ObservableProperty] private bool _catalogEmpty;              // каталог пуст — идёт первая загрузка
    public bool IsFirstLoad => CatalogEmpty && IsSyncing;         // первый скан — в бейдже «загружаю товары»
    public string SyncBadge => IsSyncing ? "обновляется…" : LastSyncText;
    /// <summary>
    /// Ages are shown in whole units rounded down. For example, 59 minutes gives "59 мин", 150
    /// minutes gives "2 ч", and 1500 minutes gives 25 h, which shows "1 дн". A LastSyncAt in the
    /// future gives m ≤ 0 and shows "только что".
    /// </summary>
    private string LastSyncText
        => LastSyncAt is not DateTime at ? "ещё не синхронизировано"
        : (int)(DateTime.UtcNow - at).TotalMinutes is var m && m <= 0 ? "обновлено только что"
        : m < 60 ? $"обновлено {m} мин назад"
        : m / 60 is var h && h < 24 ? $"обновлено {h} ч назад"
        : $"обновлено {h / 24} дн назад";

    public string NetBadge => IsOnline ? "На связи" : "Нет связи";
    public string ShiftBadge => IsShiftOpen ? (BadgesCompact ? "Смена открыта" : "Смена " + ShiftNumber) : "Смена закрыта";

    /// <summary>В компактном режиме пустую очередь не показываем.</summary>
    public string QueueBadge => QueueCount > 0 ? $"· {QueueCount} в очереди" : (BadgesCompact ? "" : "· очередь пуста");
    [ObservableProperty] private int _queueCount;

    /// <summary>
    /// The computed badges have no backing field, so every property they read must raise their
    /// change notification. ShiftBadge depends on ShiftNumber, IsShiftOpen and BadgesCompact.
    /// </summary>
    partial void OnShiftNumberChanged(string value) => OnPropertyChanged(nameof(ShiftBadge));
    partial void OnIsShiftOpenChanged(bool value) => OnPropertyChanged(nameof(ShiftBadge));
    partial void OnIsOnlineChanged(bool value)
    {
        OnPropertyChanged(nameof(NetBadge));
        // The shift is reconciled only when the connection returns during a session, not when it
        // drops.
        if (value && _svc?.Session is not null) _ = RestoreShiftAsync();   // связь вернулась — сверить смену
    }
    partial void OnQueueCountChanged(int value) => OnPropertyChanged(nameof(QueueBadge));
    partial void OnBadgesCompactChanged(bool value)
    {
        OnPropertyChanged(nameof(ShiftBadge));
        OnPropertyChanged(nameof(QueueBadge));
        OnPropertyChanged(nameof(NegativeBadge));
    }
    partial void OnNegativeCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasNegatives));
        OnPropertyChanged(nameof(NegativeBadge));
    }
    partial void OnIsSyncingChanged(bool value)
    {
        OnPropertyChanged(nameof(SyncBadge));
        OnPropertyChanged(nameof(IsFirstLoad));
    }
    partial void OnLastSyncAtChanged(DateTime? value) => OnPropertyChanged(nameof(SyncBadge));
    partial void OnCatalogEmptyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFirstLoad));
        if (!value) _sale?.LoadFavorites();   // первая загрузка каталога принесла избранное
    }

    public void HandleHotkey(string key)
    {
        if (CurrentPage is LoginViewModel) return;   // до входа кассира — никаких экранов кассы
        switch (key)
        {
            case "F2": if (_sale is not null) _sale.Message = "Введите название или штрихкод и нажмите Enter"; break;
            case "F4": if (!IsPaymentOpen && _sale is not null) _sale.DiscountOpenCommand.Execute(null); break;
            case "F7": if (!IsPaymentOpen && _sale is not null) _sale.ParkCommand.Execute(null); break;
            case "F10": ShowShiftCommand.Execute(null); break; // смена доступна и из грид-режима экрана продажи
            // F12 confirms the payment popup when it is open, and otherwise starts payment for the
            // current receipt.
            case "F12":
                if (IsPaymentOpen) Payment?.ConfirmCommand.Execute(null);
                else _sale?.PayCommand.Execute(null);
                break;
            case "Delete": _sale?.RemoveSelectedCommand.Execute(null); break;
            case "F9": ShowReturnCommand.Execute(null); break; // возврат — из любого экрана
            // Escape works in priority order: close the popup, then leave the shift or return
            // page, and only then clear the receipt.
            case "Escape":
                if (IsPaymentOpen) ClosePayment();
                else if (CurrentPage is ShiftViewModel or ReturnViewModel) BackToSale();
                // Окна экрана продажи закрываются своей «Отменой», чек за ними не очищается.
                else if (_sale is { IsScanPickerOpen: true }) _sale.ScanPickerCancelCommand.Execute(null);
                else if (_sale is { IsWeightEntryOpen: true }) _sale.WeightEntryCancelCommand.Execute(null);
                else if (_sale is { IsQuickCreateOpen: true }) _sale.QuickCreateCancelCommand.Execute(null);
                else if (_sale is { IsShiftOpenPromptOpen: true }) _sale.ShiftOpenCancelCommand.Execute(null);
                else if (_sale is { IsDiscountPromptOpen: true }) _sale.DiscountCancelCommand.Execute(null);
                else _sale?.ClearCommand.Execute(null);
                break;
        }
    }

    /// <summary>
    /// The sale page is created lazily and then reused. This version does not wire the navigation
    /// callbacks that StartSession sets.
    /// </summary>
    [RelayCommand] private void ShowSale() => CurrentPage = _sale ??= _svc is not null
        ? new SaleViewModel(_svc) { PaymentRequested = OpenPayment, SaleCommitted = _ => RefreshStatus() }
        : SaleViewModel.Sample();
    /// <summary>
    /// Each call builds a new shift page, so its state is not kept between visits.
    /// </summary>
    [RelayCommand] private void ShowShift() => CurrentPage = _svc is not null
        ? new ShiftViewModel(_svc)
        {
            OnShiftChanged = s => { ShiftNumber = s ?? "смена не открыта"; IsShiftOpen = s != null; },
            GoBack = BackToSale,
        }
        : ShiftViewModel.Sample();
    [RelayCommand] private void ToggleTheme()
    {
        if (Avalonia.Application.Current is not { } app) return;
        // Переключаем только между светлой и тёмной темой.
        var nextDark = app.ActualThemeVariant != Avalonia.Styling.ThemeVariant.Dark;
        app.RequestedThemeVariant = nextDark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
        _svc?.Store?.SetKv("device.theme", nextDark ? "Dark" : "Light");   // запомнить выбор — со след. запуска
    }

    private void OpenPayment(PaymentViewModel pvm)
    {
        pvm.OnCancel = ClosePayment;
        // The sale page's own handler is captured first and wrapped. Overwriting OnConfirm without
        // this would lose the sale commit.
        var confirm = pvm.OnConfirm;
        pvm.OnConfirm = async (cash, card, change) =>
        {
            if (confirm != null) await confirm(cash, card, change);
            // The popup closes only after the original confirm has finished. If that handler
            // throws, the popup stays open.
            ClosePayment();                                               // после «Готово» — закрываем попап
        };
        Payment = pvm;
        IsPaymentOpen = true;
        // Оплата идёт только при открытой смене — она могла открыться с экрана продажи.
        if (_svc?.Checkout.CurrentShift is { } shift) { ShiftNumber = shift.Number; IsShiftOpen = true; }
    }

    private void ClosePayment() { IsPaymentOpen = false; Payment = null; }

    /// <summary>Обратно на кассу из экрана смены (ADR-016): открытая смена больше
    /// не хоронит грид — возврат и отложенные чеки снова в один клик, начатый чек не теряется.</summary>
    private void BackToSale() { if (_sale is not null) CurrentPage = _sale; else ShowSale(); }
    [RelayCommand] private void ShowReturn() => CurrentPage = _svc is not null
        ? new ReturnViewModel(_svc) { GoBack = BackToSale }
        : ReturnViewModel.Sample();

    [ObservableProperty] private PaymentViewModel _payment;
    [ObservableProperty] private bool _isPaymentOpen;

    /// <summary>Баннер обновления: устаревшая касса — реальная угроза продаже, поэтому баннер;
    /// «Скрыть» значит «позже».</summary>
    [ObservableProperty] private string _updateMessage;
    [RelayCommand] private void DismissUpdate() => UpdateMessage = null;

    private async Task CheckForUpdateAsync()
    {
        if (_svc?.Api is null) return;
        try
        {
            // The version check is capped at 8 seconds. A timeout lands in the catch, and the
            // banner is not shown.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
            var remote = await _svc.Api.VersionAsync(cts.Token);
            var local = LocalVersion();
            if (!rennevex.Pos.Core.Logic.UpdateCheck.IsNewer(local, remote.Version)) return;
            var msg = $"Доступна новая версия кассы {remote.Version} (у вас {local})."
                + (string.IsNullOrWhiteSpace(remote.Notes) ? "" : " " + remote.Notes + ".")
                + " Скачать — в кабинете, раздел «Точки продаж». Чеки и смена при обновлении сохраняются.";
            Dispatcher.UIThread.Post(() => UpdateMessage = msg);
        }
        catch { /* нет связи — проверим при следующем входе */ }
    }

    private static string LocalVersion()
    {
        try
        {
            var f = System.IO.Path.Combine(AppContext.BaseDirectory, "VERSION.txt");
            // VERSION.txt takes priority. If it is missing or unreadable, the assembly version is
            // used, and "0.0.0" if there is none.
            if (System.IO.File.Exists(f))                   // инсталлятор пишет точный номер
                return System.IO.File.ReadAllText(f).Trim();
        }
        catch { /* берём версию сборки */ }
        return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";

    }

    private void RefreshStatus() { if (_svc is not null) { QueueCount = _svc.Store.PendingCount(); RefreshNegatives(); } }
    [ObservableProperty] private string _scaleBadge = "не подключены";
    [ObservableProperty] private bool _scaleBusy;

    /// <summary>
    /// The "Весы " prefix is stripped because the badge label already names the scales.
    /// </summary>
    private void RefreshScaleBadge() => ScaleBadge = (_svc?.Scales.StatusText ?? "Весы не подключены").Replace("Весы ", "");

    [RelayCommand]
    private async Task DiscoverScales()
    {
        // ScaleBusy stops a second search from starting while one is still running.
        if (_svc is null || ScaleBusy) return;
        ScaleBusy = true;
        ScaleBadge = "ищу…";
        try
        {
            var found = await _svc.DiscoverScaleAsync();
            ScaleBadge = found ? "на связи" : "не найдены";
        }
        catch { ScaleBadge = "ошибка поиска"; }
        finally { ScaleBusy = false; }
    }

    // Статус связи как у AnyDesk/TeamViewer: фоновый синк с сервером раз в 15 с →
    // зелёный/красный бейдж + счётчик неотправленных продаж.

    /// <summary>Запускает фоновый цикл обмена с офисом: раз в 15 с отправляет продажи и подтягивает
    /// каталог вне UI-потока. Первый прогон — сразу после входа.</summary>
    private void StartSyncLoop()
    {
        if (_svc?.Sync is null) return;
        // AutoReset keeps ticks coming every 15 000 ms no matter how long a sync takes. Overlap is
        // prevented by _syncRunning, not by the timer.
        _syncTimer = new System.Timers.Timer(15_000) { AutoReset = true };
        _syncTimer.Elapsed += async (_, __) => await SyncTickAsync();
        _syncTimer.Start();
        // The first exchange runs right away instead of waiting 15 s.
        _ = SyncTickAsync();
    }

    private volatile bool _syncRunning;

    private async Task SyncTickAsync()
    {
        // The flag only stops overlapping ticks. It is checked and set without a lock, so a timer
        // tick and the first manual run could both pass it. It is cleared in finally, so a failed
        // push or pull never blocks later ticks.
        if (_svc?.Sync is null || _syncRunning) return;
        _syncRunning = true;
        await Dispatcher.UIThread.InvokeAsync(() => IsSyncing = true);   // в шапке «синхронизация…», не «Офлайн»
        bool online;
        try
        {
            // Push and pull run on the thread pool so the checkout stays responsive. Sales are
            // pushed before the catalogue is pulled. Any exception from either step marks the till
            // offline for this tick.
            await Task.Run(async () =>
            {
                await _svc.Sync.PushSalesAsync();
                await _svc.Sync.PullCatalogAsync();
            });
            online = true;
        }
        catch { online = false; }
        finally { _syncRunning = false; }

        // UI-bound properties are set only on the UI thread, because the timer's Elapsed event
        // fires on a pool thread. LastSyncAt and CatalogEmpty are refreshed only after a
        // successful exchange, so a failed tick keeps the age of the last good sync.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsOnline = online;
            QueueCount = _svc.Store.PendingCount();
            RefreshNegatives();
            if (online)
            {
                LastSyncAt = _svc.Store.LastSync();
                CatalogEmpty = _svc.Store.ProductCount() == 0;
            }
            IsSyncing = false;
        });
    }
}
