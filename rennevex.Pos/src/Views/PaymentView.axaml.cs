/*
 * Avalonia user control with no logic beyond loading its XAML layout.
 */
using Avalonia.Controls;

namespace rennevex.Pos.Views;

public partial class PaymentView : UserControl
{
    public PaymentView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
