using Avalonia.Controls;

namespace rennevex.Pos.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because the BrandLogo control exists only once the
        // markup loads.
        Brand.ApplyLogo(this.FindControl<Image>("BrandLogo"));
    }
}
