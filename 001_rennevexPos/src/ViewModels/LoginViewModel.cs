using CommunityToolkit.Mvvm.ComponentModel;
using rennevex.Pos.Services;

namespace rennevex.Pos.ViewModels;

// SKELETON: to be filled in.
public partial class LoginViewModel : ViewModelBase
{
    private readonly AppServices? _svc;
    public LoginViewModel() { }
    public LoginViewModel(AppServices svc) => _svc = svc;
    public Action? OnLoggedIn { get; set; }
    [ObservableProperty] private string? _errorMessage;
    public static LoginViewModel Sample() => new();
    public static LoginViewModel SamplePin() => new();
}
