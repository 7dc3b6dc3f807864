/*
 * Avalonia user control whose layout is defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace rennevex.Pos.Views;

public partial class ReturnView : UserControl
{
    /// <summary>
    /// Builds the control tree from the markup when constructed.
    /// </summary>
    public ReturnView() => InitializeComponent();
}
