/*
 * Builds, in code, a full-width button showing an item's Name and ProductCount, whose click runs a
 * command from the enclosing ItemsControl's data context with the item as parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace rennevex.Pos.Views {
 public partial class SaleView : UserControl
 {
  private static Control BuildCategoryChip()
  {
   var chip = new Button
   {
    Margin = new Thickness(0, 0, 0, 8),
    Padding = new Thickness(14, 12, 14, 12),
    HorizontalAlignment = HorizontalAlignment.Stretch,
    HorizontalContentAlignment = HorizontalAlignment.Left,
    BorderThickness = new Thickness(1),
    CornerRadius = new CornerRadius(10)
   };
   // Brushes are bound to resource observables rather than assigned once, so the chip follows
   // later changes to those resources.
   chip.Bind(TemplatedControl.BackgroundProperty, chip.GetResourceObservable("PosCard"));
   chip.Bind(TemplatedControl.BorderBrushProperty, chip.GetResourceObservable("PosBorder"));
   // The chip's own data context is the item, so the command is looked up on the nearest
   // ItemsControl ancestor's data context instead.
   chip.Bind(Button.CommandProperty, new Binding("DataContext.ClearCategoryFilterCommand")
   {
    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
    {
     AncestorType = typeof(ItemsControl)
    }
   });
   // An empty binding yields the chip's data context, handing the item itself to the command.
   chip.Bind(Button.CommandParameterProperty, new Binding());

   var content = new StackPanel();
   chip.Content = content;

   var nameText = new TextBlock();
   content.Children.Add(nameText);
   nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
   nameText.FontSize = 16;
   nameText.FontWeight = FontWeight.SemiBold;
   nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("PosText"));

   var countText = new TextBlock();
   content.Children.Add(countText);
   countText.Bind(TextBlock.TextProperty, new Binding("ProductCount"));
   countText.FontSize = 14;
   countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("PosBrandDark"));

   return chip;
  }
 }
}
