using Avalonia.Controls;

namespace rennevex.Pos.Views;

public partial class ShiftView : UserControl
{
    public ShiftView() => InitializeComponent();
}
