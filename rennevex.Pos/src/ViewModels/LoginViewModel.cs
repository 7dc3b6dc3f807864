/*
 * Handles cashier sign-in, either by username and password or by PIN, where PIN needs a retail
 * point already stored for this computer. Both commands end in EnterAsync, which builds a
 * PosSession, points the API at it and asks the server who signed in. The DeviceRegistration
 * decision then finishes the login, drops the session, or parks it in _pending while an
 * administrator picks a point. RegisterDevice completes that parked login, and ResetRegistration
 * forgets the point. The point id, the point name and the server address are kept in the store's
 * key-value table, and the view only sees the outcome through OnLoggedIn and ErrorMessage.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using rennevex.Pos.Core.Auth;
using rennevex.Pos.Services;
using Refit;

namespace rennevex.Pos.ViewModels;

/// <summary>Вход кассира: по логину и паролю или по PIN на зарегистрированной кассе; первая
/// регистрация компьютера на точке продаж — только администратором.</summary>
public partial class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// The computer's point and the last server address live in kv, not in the session, so they
    /// outlive a cashier switch (which clears the session) and a restart.
    /// </summary>
    private const string PointKey = "device.retailPointId";
    private const string PointNameKey = "device.retailPointName";
    /// <summary>
    /// Written only once LoginAsync has returned tokens, so a server address that never answered is
    /// not remembered; PIN login does not write it.
    /// </summary>
    private const string ServerKey = "device.serverUrl";

    /// <summary>
    /// Null only in the design-time constructor; every command checks it first and does nothing
    /// without it.
    /// </summary>
    private readonly AppServices? _svc;
    /// <summary>
    /// Point this computer is registered to, or null when unregistered. It drives CanUsePin, goes
    /// into each new session and is the first input to DeviceRegistration.Evaluate.
    /// </summary>
    private Guid? _devicePoint;
    /// <summary>Сессия администратора, ждущая выбора точки для этого компьютера.</summary>
    private PosSession? _pending;

    /// <summary>
    /// Used as is when the store holds no saved address.
    /// </summary>
    [ObservableProperty] private string _serverUrl = "http://127.0.0.1:5080";
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    /// <summary>
    /// Every change also raises PinDisplay, so the masked field follows each digit and each
    /// backspace.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinDisplay))]
    private string _pin = "";
    [ObservableProperty] private bool _isPinMode;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _needsRegistration;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private SalesPointItem? _selectedSalesPoint;

    /// <summary>Точки продаж для регистрации кассы.</summary>
    public ObservableCollection<SalesPointItem> SalesPoints { get; } = new();

    /// <summary>PIN — только на зарегистрированном компьютере.</summary>
    public bool CanUsePin => _devicePoint is not null;

    /// <summary>
    /// One dot per character, so a Pin of "123" shows as "●●●".
    /// </summary>
    public string PinDisplay => new('●', Pin.Length);

    /// <summary>
    /// Invoked by Finish only after the tokens are saved and the session is set on the services.
    /// </summary>
    public Action? OnLoggedIn { get; set; }

    /// <summary>Дизайн-тайм.</summary>
    public LoginViewModel() { }

    public LoginViewModel(AppServices svc)
    {
        _svc = svc;
        // A missing or unparsable value, including the empty string ResetRegistration writes,
        // leaves the computer unregistered.
        _devicePoint = Guid.TryParse(svc.Store.GetKv(PointKey), out var p) ? p : null;
        var url = svc.Store.GetKv(ServerKey);
        if (!string.IsNullOrWhiteSpace(url)) ServerUrl = url;
        IsPinMode = CanUsePin;   // зарегистрированная касса — сразу ввод PIN
    }

    /// <summary>Пункт списка точек; ComboBox показывает ToString.</summary>
    public sealed record SalesPointItem(Guid Id, string Name)
    {
        public override string ToString() => Name;
    }

    [RelayCommand]
    private void AppendDigit(string digit) => Pin += digit;

    [RelayCommand]
    private void Backspace()
    {
        // The length check keeps the range Pin[..^1] from throwing on an empty PIN.
        if (Pin.Length > 0) Pin = Pin[..^1];
    }

    [RelayCommand]
    private void SwitchToPasswordMode()
    {
        IsPinMode = false;
        Pin = "";
        ErrorMessage = null;
    }

    [RelayCommand]
    private void SwitchToPinMode()
    {
        // Refused on an unregistered computer, so the PIN pad cannot be reached without a stored
        // point.
        if (!CanUsePin) return;
        IsPinMode = true;
        Password = "";
        ErrorMessage = null;
    }

    [RelayCommand]
    private async Task Login()
    {
        // IsBusy blocks a second request, for example from a repeated Enter, while one is still
        // waiting.
        if (_svc is null || IsBusy) return;
        // The username must have a visible character; the password only has to be non-empty and is
        // sent untrimmed.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Введите логин и пароль.";
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The same trimmed address is used for the request, saved in the store and put into
            // the session.
            var url = ServerUrl.Trim();
            var tokens = await _svc.Auth.LoginAsync(url, Username.Trim(), Password);
            // Saved before EnterAsync, so the address is kept even if the server then refuses this
            // computer.
            _svc.Store.SetKv(ServerKey, url);
            await EnterAsync(url, tokens);
        }
        catch (Exception ex) { Fail(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task PinLogin()
    {
        if (_svc is null || IsBusy) return;
        // Repeats the CanUsePin rule and binds the point id that is sent along with the PIN.
        if (_devicePoint is not Guid point)
        {
            ErrorMessage = "Вход по PIN — только на зарегистрированной кассе. Войдите по логину и паролю.";
            return;
        }
        if (Pin.Length == 0)
        {
            ErrorMessage = "Введите PIN.";
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var url = ServerUrl.Trim();
            var tokens = await _svc.Auth.PinLoginAsync(url, point, Pin);
            await EnterAsync(url, tokens);
        }
        catch (Exception ex) { Fail(ex); }
        finally
        {
            IsBusy = false;
            // The PIN is wiped in finally, so it is cleared after success and after failure alike.
            Pin = "";
        }
    }

    /// <summary>
    /// Builds the session, asks the server who signed in and lets DeviceRegistration decide:
    /// proceed, let an administrator pick the point, or refuse and drop the session.
    /// </summary>
    private async Task EnterAsync(string url, AuthTokens tokens)
    {
        // RetailPointId is null on an unregistered computer and is filled in by RegisterDevice if
        // an administrator picks a point.
        var session = new PosSession
        {
            ServerUrl = url,
            AccessToken = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken,
            RetailPointId = _devicePoint,
            StoreName = _svc!.Store.GetKv(PointNameKey),
        };
        // MeAsync goes through _svc.Api, so the API must first be configured with this session's
        // tokens.
        _svc.ConfigureApi(session);
        var me = await _svc.Api!.MeAsync() ?? throw new AuthException("Сервер не вернул данные кассира.");
        // Falls back to the login name when the server's display name is blank.
        session.CashierName = string.IsNullOrWhiteSpace(me.displayName) ? me.name : me.displayName;
        // A subject that is not a GUID leaves the cashier's user id null rather than failing the
        // login.
        session.CashierUserId = Guid.TryParse(me.sub, out var uid) ? uid : null;
        session.Roles = me.roles;

        // Администратор — по праву управления точками или по роли.
        var canManagePoints = me.permissions?.GetValueOrDefault("retailPoints.manage") == true
            || me.roles?.Any(r => string.Equals(r, "Admin", StringComparison.OrdinalIgnoreCase)) == true;
        // A missing list of the user's points counts as an empty one.
        switch (DeviceRegistration.Evaluate(_devicePoint, canManagePoints, me.retailPointIds ?? []))
        {
            case DeviceRegistration.Decision.Proceed:
                Finish(session);
                break;
            case DeviceRegistration.Decision.NeedSelection:
                var points = await _svc.Api.RetailPointsAsync();
                SalesPoints.Clear();
                // Only active points can be chosen.
                foreach (var rp in points.items.Where(p => p.isActive))
                    SalesPoints.Add(new SalesPointItem(rp.id, rp.name));
                // Preselects the first point; stays null when the list is empty.
                SelectedSalesPoint = SalesPoints.FirstOrDefault();
                // Kept until RegisterDevice completes it, or ResetRegistration or a later failure
                // drops it.
                _pending = session;
                NeedsRegistration = true;
                // The selection panel still opens, but with no point RegisterDevice will only ask
                // for a choice.
                if (SalesPoints.Count == 0)
                    ErrorMessage = "На сервере нет активных точек продаж. Создайте точку в бэк-офисе.";
                break;
            case DeviceRegistration.Decision.NotRegistered:
                // Drop also clears any session and tokens left from an earlier login.
                Drop();
                ErrorMessage = "Касса не зарегистрирована. Первый вход на этом компьютере — под администратором: он выберет точку продаж.";
                break;
            case DeviceRegistration.Decision.NotAssigned:
                Drop();
                ErrorMessage = "Вы не назначены на точку продаж этой кассы. Обратитесь к администратору.";
                break;
        }
    }

    /// <summary>Регистрация компьютера на выбранной точке (администратор) и вход.</summary>
    [RelayCommand]
    private void RegisterDevice()
    {
        // Does anything only after a NeedSelection decision has parked a session.
        if (_svc is null || _pending is null) return;
        if (SelectedSalesPoint is not { } point)
        {
            ErrorMessage = "Выберите точку продаж.";
            return;
        }
        // Stored before Finish, so the next start reads the computer as registered and opens PIN
        // mode.
        _svc.Store.SetKv(PointKey, point.Id.ToString());
        _svc.Store.SetKv(PointNameKey, point.Name);
        _devicePoint = point.Id;
        // CanUsePin is computed from the field rather than generated, so its change must be raised
        // by hand.
        OnPropertyChanged(nameof(CanUsePin));
        _pending.RetailPointId = point.Id;
        _pending.StoreName = point.Name;
        NeedsRegistration = false;
        ErrorMessage = null;
        // _pending is cleared before Finish, so a second click finds nothing to register.
        var session = _pending;
        _pending = null;
        Finish(session);
    }

    /// <summary>Сброс регистрации: новую точку выберет администратор при следующем входе.</summary>
    [RelayCommand]
    private void ResetRegistration()
    {
        if (_svc is null) return;
        // The empty strings fail to parse at the next start, which then shows password mode.
        _svc.Store.SetKv(PointKey, "");
        _svc.Store.SetKv(PointNameKey, "");
        _devicePoint = null;
        OnPropertyChanged(nameof(CanUsePin));
        // A session waiting for a point is dropped too, so its tokens are not kept.
        if (_pending is not null) Drop();
        NeedsRegistration = false;
        IsPinMode = false;
        ErrorMessage = "Регистрация кассы сброшена. Войдите под администратором и выберите точку продаж.";
    }

    private void Finish(PosSession session)
    {
        // Tokens are persisted first, then the session is made current, and only then is the view
        // told.
        _svc!.Tokens.Save(session);
        _svc.Session = session;
        OnLoggedIn?.Invoke();
    }

    /// <summary>Отказ: сессия и токены не остаются.</summary>
    private void Drop()
    {
        _pending = null;
        _svc!.Session = null;
        _svc.Tokens.Clear();
    }

    private void Fail(Exception ex)
    {
        // Every failure drops the session, including one that ConfigureApi had already set up.
        Drop();
        NeedsRegistration = false;
        // An ApiException shows its HTTP status code, for example 401; an unmatched exception
        // shows its own message.
        ErrorMessage = ex switch
        {
            AuthException => ex.Message,
            ApiException api => $"Сервер отклонил запрос ({(int)api.StatusCode}). Попробуйте войти снова.",
            HttpRequestException => "Нет связи с сервером. Проверьте адрес сервера и сеть.",
            TaskCanceledException => "Сервер не отвечает. Попробуйте ещё раз.",
            UriFormatException or InvalidOperationException => "Неверный адрес сервера.",
            _ => "Вход не удался: " + ex.Message,
        };
    }

    /// <summary>Витрина: вход по паролю.</summary>
    public static LoginViewModel Sample() => new()
    {
        _devicePoint = Guid.Empty,
        Username = "kassir1",
        Password = "1234",
    };

    /// <summary>Витрина: вход по PIN на зарегистрированной кассе.</summary>
    public static LoginViewModel SamplePin() => new()
    {
        _devicePoint = Guid.Empty,
        IsPinMode = true,
        Pin = "12",
    };
}
