using CommunityToolkit.Mvvm.ComponentModel;

namespace rennevex.Pos.ViewModels;

/// <summary>База всех страниц и диалогов: ViewLocator подбирает к ним View по имени.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
