/*
 * Drives LoginViewModel against the Server class fixture through a till's first registration and
 * later cashier logins. An administrator's password login lists sales points and waits for one to
 * be chosen. Registering stores it in the AppServices store, so a later view model made without a
 * server URL opens in PIN mode. Cashiers are refused until the device is registered to one of
 * their points, and resetting the registration takes PIN login away again.
 */
using rennevex.Pos.Core.Data;
using rennevex.Pos.Services;
using rennevex.Pos.ViewModels;
using Xunit;

namespace rennevex.Pos.Tests;

/// <summary>Вход кассира (LoginViewModel) против заглушки бэк-офиса.</summary>
public class LoginTests(Server server) : IClassFixture<Server>
{
    /// <summary>
    /// Each page uses the fixture's URL. The loggedIn action counts the OnLoggedIn callbacks or
    /// fails the test if one fires.
    /// </summary>
    LoginViewModel Page(AppServices svc, Action? loggedIn = null) => new(svc) { ServerUrl = server.Url, OnLoggedIn = loggedIn };

    static async Task Password(LoginViewModel vm, string login, string password)
    {
        // Switches out of PIN mode first, because a registered till opens in PIN mode.
        vm.SwitchToPasswordModeCommand.Execute(null);
        (vm.Username, vm.Password) = (login, password);
        await vm.LoginCommand.ExecuteAsync(null);
    }

    async Task Register(AppServices svc, Guid point)
    {
        var vm = Page(svc);
        await Password(vm, "admin", "admin123");
        vm.SelectedSalesPoint = vm.SalesPoints.Single(p => p.Id == point);
        vm.RegisterDeviceCommand.Execute(null);
    }

    [Fact]
    public async Task AdminRegistersComputer_ThenCashierByPin()
    {
        var svc = new AppServices(PosStore.InMemory());
        var entered = 0;
        var vm = Page(svc, () => entered++);
        Assert.False(vm.IsPinMode);

        await Password(vm, "admin", "admin123");
        Assert.True(vm.NeedsRegistration);
        Assert.Equal(["Магазин на Абая", "Магазин на Сейфуллина"], vm.SalesPoints.Select(p => p.Name));
        // Admin login alone does not finish entry. OnLoggedIn fires only after RegisterDevice.
        Assert.Equal(0, entered);
        vm.SelectedSalesPoint = vm.SalesPoints[0];
        vm.RegisterDeviceCommand.Execute(null);
        Assert.Equal((1, Server.Point1, "Магазин на Абая"), (entered, svc.Session!.RetailPointId, svc.Session.StoreName));

        var pin = new LoginViewModel(svc) { OnLoggedIn = () => entered++ };   // следующий запуск: адрес и точка — из памяти кассы
        Assert.True(pin.IsPinMode);
        foreach (var d in "1111") pin.AppendDigitCommand.Execute(d.ToString());
        await pin.PinLoginCommand.ExecuteAsync(null);

        Assert.Null(pin.ErrorMessage);
        Assert.Equal((2, "Пётр Кассиров", Server.Point1), (entered, svc.Session!.CashierName, svc.Session.RetailPointId));
        // Tokens.Load returns the very session object AppServices holds, so the PIN login is kept.
        Assert.Same(svc.Session, svc.Tokens.Load());
    }

    [Fact]
    public async Task Cashier_RefusedOnUnregisteredOrForeignPoint()
    {
        var svc = new AppServices(PosStore.InMemory());
        var vm = Page(svc, () => Assert.Fail("вход не должен состояться"));
        await Password(vm, "kassir1", "kassa1");
        Assert.StartsWith("Касса не зарегистрирована", vm.ErrorMessage);
        Assert.Null(svc.Session);

        // With the till registered to Point2, the cashier is refused over the point both by
        // password and by PIN. No session and no stored tokens are left after either attempt.
        await Register(svc, Server.Point2);
        vm = Page(svc, () => Assert.Fail("вход не должен состояться"));
        await Password(vm, "kassir1", "kassa1");
        Assert.StartsWith("Вы не назначены на точку", vm.ErrorMessage);

        vm.SwitchToPinModeCommand.Execute(null);
        vm.Pin = "1111";
        await vm.PinLoginCommand.ExecuteAsync(null);
        Assert.StartsWith("Этот кассир не привязан", vm.ErrorMessage);
        Assert.Null(svc.Session);
        Assert.Null(svc.Tokens.Load());
    }

    [Fact]
    public async Task ResetRegistration_PinGone_AdminChoosesAgain()
    {
        var svc = new AppServices(PosStore.InMemory());
        await Register(svc, Server.Point1);
        var vm = Page(svc);
        Assert.True(vm.CanUsePin);

        vm.ResetRegistrationCommand.Execute(null);

        // After the reset, neither this page nor a fresh one offers PIN login.
        Assert.False(vm.CanUsePin || vm.IsPinMode || new LoginViewModel(svc).IsPinMode);
        await Password(vm, "admin", "admin123");
        Assert.True(vm.NeedsRegistration);
    }
}
