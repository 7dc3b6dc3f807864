/*
 * Drives the shift page. It shows the checkout's current shift, opens a shift through the
 * checkout, records cash put into or taken out of the drawer, and closes the shift with the
 * counted cash, after which it shows the expected cash and difference returned by the server. Each
 * shift command returns early while IsBusy is set, holds IsBusy during its server calls and puts
 * any exception text into Message. Opening a shift and each drawer operation fetch the report
 * again. Closing clears the report and the checkout's current shift, then calls OnShiftChanged
 * with null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using rennevex.Pos.Core.Logic;
using rennevex.Pos.Core.Sync;
using rennevex.Pos.Services;

namespace rennevex.Pos.ViewModels;

/// <summary>Смена: открытие с фондом, внесение/изъятие, отчёт, закрытие с пересчётом кассы (Z).</summary>
public partial class ShiftViewModel : ViewModelBase
{
    /// <summary>Направление движения по ящику (DrawerBody.Direction): 1 — внесение, 2 — изъятие.</summary>
    private const int DirectionIn = 1, DirectionOut = 2;

    /// <summary>
    /// Null when built by the parameterless constructor or the Sample factories; the shift commands
    /// then return at once, and only Back still works.
    /// </summary>
    private readonly AppServices? _svc;

    /// <summary>
    /// Never set back to null, so after a close Header can still name the closed shift.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    private string? _shiftNumber;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    private bool _isOpen;

    /// <summary>
    /// Guards re-entry: a second tap while a call is awaited returns without doing anything.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _message;
    /// <summary>
    /// Null is sent to the checkout as an opening float of 0.
    /// </summary>
    [ObservableProperty] private decimal? _openingFloat;
    [ObservableProperty] private ShiftReportDto? _report;
    /// <summary>
    /// Null, zero or a negative amount is rejected before any call; the field is cleared after a
    /// successful operation.
    /// </summary>
    [ObservableProperty] private decimal? _drawerAmount;
    [ObservableProperty] private string _drawerReason = "";
    /// <summary>
    /// Only null blocks the close; 0 is accepted as a real count of an empty drawer.
    /// </summary>
    [ObservableProperty] private decimal? _countedCash;

    // === Z-отчёт после закрытия: должно / факт / разница ===
    [ObservableProperty] private bool _hasZ;
    [ObservableProperty] private decimal _zExpected;
    /// <summary>
    /// Taken from the local CountedCash input, while ZExpected and ZDifference come from the
    /// server's answer.
    /// </summary>
    [ObservableProperty] private decimal _zActual;

    /// <summary>
    /// Read only through its sign by ZDifferenceText: above 0 is a surplus, below 0 a shortage, and
    /// 0 means no discrepancy.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZDifferenceText))]
    private decimal _zDifference;

    /// <summary>
    /// Leaves _svc null, so every shift command and LoadReportAsync return at once.
    /// </summary>
    public ShiftViewModel() { }

    /// <summary>The page opens on the checkout's current shift and, with an API, fetches its report.</summary>
    public ShiftViewModel(AppServices svc)
    {
        _svc = svc;
        if (svc.Checkout.CurrentShift is { } shift)
        {
            ShiftNumber = shift.Number;
            IsOpen = true;
            // The task is not awaited, so Report fills in later; LoadReportAsync catches its own
            // errors, so none go unobserved.
            _ = LoadReportAsync(shift.Id);
        }
    }

    /// <summary>Номер открытой смены, или null, когда смена закрыта.</summary>
    public Action<string?>? OnShiftChanged { get; set; }
    public Action? GoBack { get; set; }

    /// <summary>
    /// With IsOpen false, a null ShiftNumber means no shift is known yet, while a set one means
    /// that shift was closed on this page.
    /// </summary>
    public string Header => IsOpen ? $"Смена {ShiftNumber} — открыта"
        : ShiftNumber is null ? "Смена не открыта" : $"Смена {ShiftNumber} — закрыта";

    /// <summary>Излишки (+) / недостача (−), как в <see cref="ShiftMath.CashDifference"/>.</summary>
    public string ZDifferenceText => ZDifference > 0 ? "Излишек" : ZDifference < 0 ? "Недостача" : "Без расхождений";

    [RelayCommand]
    private void Back() => GoBack?.Invoke();

    private async Task LoadReportAsync(Guid shiftId)
    {
        // Without an API the current Report is left unchanged.
        if (_svc?.Api is null) return;
        // A failure replaces Message, so it can hide a success message set just before by the
        // caller.
        try { Report = await _svc.Api.ShiftReportAsync(shiftId); }
        catch (Exception ex) { Message = "Не удалось получить отчёт смены: " + ex.Message; }
    }

    /// <summary>Opens the shift through the checkout, as the sale screen does.</summary>
    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        if (_svc is null || IsBusy) return;
        if (_svc.Api is null) { Message = "Нет связи с сервером"; return; }
        // The retail point comes from the session and is checked only after the API, so a missing
        // connection is reported first.
        var rpId = _svc.Session?.RetailPointId;
        if (rpId is null) { Message = "Нет привязки к точке"; return; }
        IsBusy = true;
        try
        {
            var resp = await _svc.Checkout.OpenShiftAsync(rpId.Value, OpeningFloat ?? 0);
            // A null response leaves the page closed and IsBusy is still reset by finally.
            if (resp is null) { Message = "Не найдена наличная касса (создайте счёт в админке)"; return; }
            ShiftNumber = resp.Number;
            IsOpen = true;
            // Hides the Z block left over from a previously closed shift.
            HasZ = false;
            Message = null;
            OnShiftChanged?.Invoke(resp.Number);
            await LoadReportAsync(resp.Id);
        }
        catch (Exception ex) { Message = "Не удалось открыть смену: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task DrawerInAsync() => DrawerAsync(DirectionIn);

    [RelayCommand]
    private Task DrawerOutAsync() => DrawerAsync(DirectionOut);

    /// <summary>Внесение/изъятие наличных; после него отчёт перечитывается.</summary>
    private async Task DrawerAsync(int direction)
    {
        // Without a current shift on the checkout the command returns silently, with no message.
        if (_svc is null || IsBusy || _svc.Checkout.CurrentShift is not { } shift) return;
        if (_svc.Api is null) { Message = "Нет связи с сервером"; return; }
        // The pattern is not > 0 matches null as well as 0 and negative amounts.
        if (DrawerAmount is not > 0) { Message = "Введите сумму"; return; }
        // Captured before the await, so the message shows the amount that was sent even though the
        // field is cleared afterwards.
        var amount = DrawerAmount.Value;
        IsBusy = true;
        try
        {
            await _svc.Api.DrawerAsync(shift.Id, new DrawerBody(direction, amount, DrawerReason));
            // N0 shows no decimals, so an amount of 100.40 appears as 100 while 100.40 was sent.
            Message = (direction == DirectionIn ? "Внесено " : "Изъято ") + $"{amount:N0} ₸";
            DrawerAmount = null;
            DrawerReason = "";
            // Re-fetched so the report's totals include the drawer operation just made.
            await LoadReportAsync(shift.Id);
        }
        catch (Exception ex) { Message = "Не удалось провести операцию: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Закрытие с пересчитанной наличностью: Z показывает то, что сервер записал.</summary>
    [RelayCommand]
    private async Task CloseShiftAsync()
    {
        if (_svc is null || IsBusy || _svc.Checkout.CurrentShift is not { } shift) return;
        if (_svc.Api is null) { Message = "Нет связи с сервером"; return; }
        if (CountedCash is not { } counted) { Message = "Введите сумму наличных в кассе"; return; }
        IsBusy = true;
        try
        {
            // The second argument of the close body is always an empty string here.
            var resp = await _svc.Api.CloseShiftAsync(shift.Id, new CloseShiftBody(counted, ""));
            ZExpected = resp.expectedCash;
            ZActual = counted;
            ZDifference = resp.difference;
            HasZ = true;
            // Done only after the server accepted the close; if the call throws, the shift stays
            // current on the checkout and the page stays open.
            _svc.Checkout.CurrentShift = null;
            IsOpen = false;
            Report = null;
            CountedCash = null;
            Message = null;
            OnShiftChanged?.Invoke(null);
        }
        catch (Exception ex) { Message = "Не удалось закрыть смену: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Открытая смена с заполненным отчётом (для скриншотов и режима без сервисов).</summary>
    public static ShiftViewModel Sample() => new()
    {
        ShiftNumber = "С-2026-000012",
        IsOpen = true,
        Report = new ShiftReportDto("С-2026-000012", 5000m,
            new ShiftSales(3775m, 12400m), new ShiftSales(1500m, 0m),
            ShiftMath.ExpectedCash(5000m, 3775m, 1500m, 10000m, 3000m), null, 0m,
            [
                new ShiftProductRow("Молоко 3,2% 1 л", 6m, 3150m, 1m, 525m),
                new ShiftProductRow("Хлеб пшеничный", 10m, 2250m, 0m, 0m),
                new ShiftProductRow("Яблоки Апорт, кг", 4.35m, 5200m, 0m, 0m),
                new ShiftProductRow("Сыр Российский, кг", 1.2m, 5575m, 0.4m, 975m),
            ],
            drawer: new ShiftDrawer(10000m, 3000m)),
    };

    /// <summary>Z-отчёт сразу после закрытия смены.</summary>
    public static ShiftViewModel SampleClosed() => new()
    {
        ShiftNumber = "С-2026-000012",
        HasZ = true,
        ZExpected = ShiftMath.ExpectedCash(5000m, 3775m, 1500m, 10000m, 3000m),
        ZActual = 14000m,
        ZDifference = ShiftMath.CashDifference(14000m, ShiftMath.ExpectedCash(5000m, 3775m, 1500m, 10000m, 3000m)),
    };
}
