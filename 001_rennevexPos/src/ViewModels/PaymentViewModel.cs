using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace rennevex.Pos.ViewModels;

// SKELETON: to be filled in.
public partial class PaymentViewModel : ViewModelBase
{
    [ObservableProperty] private decimal _total;
    public Func<decimal, decimal, decimal, Task>? OnConfirm { get; set; }
    public Action? OnCancel { get; set; }

    [RelayCommand]
    private async Task Confirm() { if (OnConfirm is not null) await OnConfirm(Total, 0, 0); }

    public static PaymentViewModel SampleCash() => new() { Total = 3362.15m };
    public static PaymentViewModel SampleMixed() => new() { Total = 3362.15m };
}
