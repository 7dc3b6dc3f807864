using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using rennevex.Pos.Core.Logic;

namespace rennevex.Pos.ViewModels;

/// <summary>
/// Модал оплаты: наличные (клавиатура и быстрые суммы), карта (вся сумма) или смешанная
/// (часть картой, остальное наличными). Сдача и достаточность — из <see cref="PaymentMath"/>.
/// </summary>
public partial class PaymentViewModel : ViewModelBase
{
    private enum PayMode { Cash, Card, Mixed }
    private PayMode _mode = PayMode.Cash;

    /// <summary>Цифры набраны с клавиатуры; после быстрой суммы первая цифра начинает ввод заново.</summary>
    private bool _typed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Change), nameof(CanConfirm))]
    private decimal _total;

    /// <summary>Получено наличными (в тенге).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Change), nameof(CanConfirm))]
    private decimal _cashReceived;

    /// <summary>Часть картой при смешанной оплате.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Change), nameof(CanConfirm))]
    private string _cardAmountText = "";

    /// <summary>(наличные, карта, сдача). Наличные — полученная сумма, сдача идёт отдельно.</summary>
    public Func<decimal, decimal, decimal, Task>? OnConfirm { get; set; }
    public Action? OnCancel { get; set; }

    public bool IsCash  => _mode == PayMode.Cash;
    public bool IsCard  => _mode == PayMode.Card;
    public bool IsMixed => _mode == PayMode.Mixed;

    private decimal PaidCash => IsCard ? 0m : CashReceived;
    private decimal PaidCard => IsCard ? Total : IsMixed ? ParseAmount(CardAmountText) : 0m;
    private PaymentResult Result => PaymentMath.Compute(Total, PaidCash, PaidCard);

    public decimal Change => Result.Change;
    public bool CanConfirm => Result.Sufficient;

    [RelayCommand] private void SelectCash()  => SetMode(PayMode.Cash);
    [RelayCommand] private void SelectCard()  => SetMode(PayMode.Card);
    [RelayCommand] private void SelectMixed() => SetMode(PayMode.Mixed);

    private void SetMode(PayMode mode)
    {
        _mode = mode;
        if (mode == PayMode.Card) CashReceived = 0m;
        if (mode == PayMode.Mixed) FillRest();
        OnPropertyChanged(nameof(IsCash));
        OnPropertyChanged(nameof(IsCard));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(CanConfirm));
    }

    // При смешанной оплате остаток после карты сразу встаёт в наличные.
    partial void OnCardAmountTextChanged(string value) { if (IsMixed) FillRest(); }

    private void FillRest()
    {
        CashReceived = Math.Max(0m, Total - ParseAmount(CardAmountText));
        _typed = false;
    }

    /// <summary>Цифра с клавиатуры дописывается к полученной сумме.</summary>
    [RelayCommand]
    private void Keypad(string? digit)
    {
        if (!int.TryParse(digit, out var d)) return;
        CashReceived = (_typed ? decimal.Truncate(CashReceived) * 10 : 0m) + d;
        _typed = true;
    }

    /// <summary>"exact" — без сдачи (остаток к оплате), иначе купюра: 4000, 5000…</summary>
    [RelayCommand]
    private void QuickCash(string? arg)
    {
        if (arg == "exact")
            CashReceived = Math.Max(0m, Total - PaidCard);
        else if (decimal.TryParse(arg, NumberStyles.Number, CultureInfo.InvariantCulture, out var sum))
            CashReceived = sum;
        _typed = false;
    }

    [RelayCommand]
    private void ClearCash()
    {
        CashReceived = 0m;
        _typed = true;
    }

    [RelayCommand]
    private void Backspace()
    {
        CashReceived = decimal.Truncate(decimal.Truncate(CashReceived) / 10);
        _typed = true;
    }

    /// <summary>Enter / F12. Пока суммы не хватает — ничего не делает.</summary>
    [RelayCommand]
    private async Task Confirm()
    {
        var r = Result;
        if (!r.Sufficient || OnConfirm is null) return;
        await OnConfirm(PaidCash, PaidCard, r.Change);
    }

    [RelayCommand]
    private void Cancel() => OnCancel?.Invoke();

    private static decimal ParseAmount(string? text) =>
        decimal.TryParse((text ?? "").Replace(" ", "").Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>Образец для скриншотов: наличные 4 000 на 3 362,15 — сдача.</summary>
    public static PaymentViewModel SampleCash()
    {
        var vm = new PaymentViewModel { Total = 3362.15m };
        vm.QuickCash("4000");
        return vm;
    }

    /// <summary>Образец для скриншотов: 2 000 картой, остаток наличными.</summary>
    public static PaymentViewModel SampleMixed()
    {
        var vm = new PaymentViewModel { Total = 3362.15m };
        vm.SelectMixed();
        vm.CardAmountText = "2000";
        return vm;
    }
}
