/*
 * Drives the main window view model against a stub server whose access tokens last one second. The
 * tests cover startup with and without a saved session, a first-run admin login with device
 * registration, and switching cashier by PIN. They also cover the header refreshing an expired
 * token and returning to login once the session is revoked. The last test runs smoke mode in
 * process and expects exit code 0.
 */
using Refit;
using rennevex.Pos.Core.Auth;
using rennevex.Pos.Core.Data;
using rennevex.Pos.Core.Models;
using rennevex.Pos.Services;
using rennevex.Pos.ViewModels;
using Xunit;

namespace rennevex.Pos.Tests;

/// <summary>Сервер с access-токеном на 1 с: шапка должна сама обновлять его по refresh.</summary>
public sealed class ShortTokenServer() : Server(["--Stub:AccessTokenSeconds=1"]);

/// <summary>Окно кассы (MainWindowViewModel): запуск, вход и смена кассира, шапка; режимы-инструменты.</summary>
public class TillTests(ShortTokenServer server) : IClassFixture<ShortTokenServer>
{
    /// <summary>Окно при первом запуске: администратор входит и регистрирует компьютер на точке 1.</summary>
    async Task<(AppServices, MainWindowViewModel)> RegisteredWindow()
    {
        var svc = new AppServices(PosStore.InMemory()) { Printer = new TestPrinter() };
        var w = new MainWindowViewModel(svc);
        // A fresh store with no session starts the window at the login page.
        var login = Assert.IsType<LoginViewModel>(w.CurrentPage);
        (login.ServerUrl, login.Username, login.Password) = (server.Url, "admin", "admin123");
        await login.LoginCommand.ExecuteAsync(null);
        login.SelectedSalesPoint = login.SalesPoints.Single(p => p.Id == Server.Point1);
        // Registering the computer on Point1 moves the window to the sale page.
        login.RegisterDeviceCommand.Execute(null);
        Assert.IsType<SaleViewModel>(w.CurrentPage);
        return (svc, w);
    }

    [Fact]
    public void Start_NoSession_Login_SavedSession_SaleWithShiftBadge()
    {
        var svc = new AppServices(PosStore.InMemory());
        Assert.IsType<LoginViewModel>(new MainWindowViewModel(svc).CurrentPage);

        svc.Session = new PosSession { ServerUrl = server.Url, AccessToken = "a", RefreshToken = "r", CashierName = "Пётр Кассиров" };
        svc.Checkout.CurrentShift = new PosShift
        {
            Id = Guid.NewGuid(), Number = "С-2026-000007", RetailPointId = Server.Point1, CashAccountId = Guid.NewGuid(), OpeningFloat = 0,
        };
        // The session and shift are set before the window is built, so it starts at the sale page.
        var w = new MainWindowViewModel(svc);
        // The dispatcher is pumped until the open shift reaches the window's state.
        Ui.Until(() => w.IsShiftOpen);

        Assert.IsType<SaleViewModel>(w.CurrentPage);
        Assert.Equal(("Пётр Кассиров", "Смена С-2026-000007"), (w.CashierName, w.ShiftBadge));
    }

    [Fact]
    public async Task SwitchCashier_KeepsRegistration_NextCashierByPin()
    {
        var (svc, w) = await RegisteredWindow();

        w.SwitchCashierCommand.Execute(null);
        w.HandleHotkey("F10");
        w.HandleHotkey("Escape");                 // до входа — ни смены, ни продажи
        var pin = Assert.IsType<LoginViewModel>(w.CurrentPage);
        Assert.Null(svc.Session);
        Assert.True(pin.IsPinMode);
        // The PIN is entered one digit at a time through the keypad command.
        foreach (var d in "1111") pin.AppendDigitCommand.Execute(d.ToString());
        await pin.PinLoginCommand.ExecuteAsync(null);

        Assert.IsType<SaleViewModel>(w.CurrentPage);
        // The cashier who logs in by PIN keeps the point registered earlier.
        Assert.Equal(("Пётр Кассиров", Server.Point1), (w.CashierName, svc.Session!.RetailPointId));
    }

    [Fact]
    public async Task Header_ExpiredTokenRefreshed_RevokedSessionBackToLogin()
    {
        var (svc, w) = await RegisteredWindow();
        // Waiting for the first exchange lets the session tokens settle before they are copied.
        Ui.Until(() => w.LastSyncAt is not null);   // первый обмен с сервером прошёл
        var (access, refresh) = (svc.Session!.AccessToken, svc.Session.RefreshToken);

        // Waiting past the one-second lifetime expires the access token, so the next call has to
        // refresh it.
        await Task.Delay(1100);
        Assert.NotEmpty(await svc.Api!.ShiftAccountsAsync());
        Assert.NotEqual(access, svc.Session.AccessToken);
        // The refreshed refresh token is also saved to token storage.
        Assert.Equal(svc.Session.RefreshToken, svc.Tokens.Load()!.RefreshToken);

        // истёкший access и уже использованный refresh — вход отозван
        (svc.Session.AccessToken, svc.Session.RefreshToken) = (access, refresh);
        await Assert.ThrowsAsync<ApiException>(() => svc.Api.ShiftAccountsAsync());
        // Revocation moves the window back to login on the UI thread, so the dispatcher is pumped
        // until that happens.
        Ui.Until(() => w.CurrentPage is LoginViewModel);

        Assert.StartsWith("Сеанс завершён", ((LoginViewModel)w.CurrentPage).ErrorMessage);
        Assert.Null(svc.Session);
    }

    [Fact]
    public void SmokeMode_Passes() =>
        Assert.Equal(0, Tooling.SmokeRunner.Run(["--smoke", "--out", Path.GetTempFileName()]));
}
