using CommunityToolkit.Mvvm.ComponentModel;
using rennevex.Pos.Services;

namespace rennevex.Pos.ViewModels;

// SKELETON: to be filled in.
public partial class ReturnViewModel : ViewModelBase
{
    private readonly AppServices? _svc;
    public ReturnViewModel() { }
    public ReturnViewModel(AppServices svc) => _svc = svc;
    public Action? GoBack { get; set; }
    public static ReturnViewModel Sample() => new();
}

public partial class ReturnLineVm : ObservableObject
{
}
