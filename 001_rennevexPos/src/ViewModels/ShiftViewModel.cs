using CommunityToolkit.Mvvm.ComponentModel;
using rennevex.Pos.Services;

namespace rennevex.Pos.ViewModels;

// SKELETON: to be filled in.
public partial class ShiftViewModel : ViewModelBase
{
    private readonly AppServices? _svc;
    public ShiftViewModel() { }
    public ShiftViewModel(AppServices svc) => _svc = svc;
    public Action<string?>? OnShiftChanged { get; set; }
    public Action? GoBack { get; set; }
    public static ShiftViewModel Sample() => new();
    public static ShiftViewModel SampleClosed() => new();
}
