/*
 * Code-behind for the sale screen: it builds the receipt-line template in code and steers keyboard
 * focus so scanner input lands in the right field. The constructor sets the line list's item
 * template to LineTemplate.Build, which creates one row per SaleLineVm. On Loaded the view
 * subscribes to the view model's PropertyChanged and focuses input. Any change to a property named
 * Is…Open calls FocusInput again. FocusInput posts its work to the UI dispatcher and picks the
 * field from whichever prompt flag is set; Unloaded removes the subscription.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using rennevex.Pos.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace rennevex.Pos.Views
{
    partial class SaleView
    {
        public SaleView()
        {
            // InitializeComponent must run first, because LinesList and the named input boxes used
            // later are created by it.
            InitializeComponent();
            // Строки чека рисует готовый шаблон строки (LineTemplate).
            LinesList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ViewModels.SaleLineVm>(
                (_, _) => LineTemplate.Build());
            // Сканер «печатает» туда, где фокус: при показе экрана и после закрытия окна ввод снова
            // идёт в поле скана (после кнопок — из MainWindow).
            Loaded += (_, _) => { if (DataContext is SaleViewModel vm) vm.PropertyChanged += OnVmChanged; FocusInput(); };
            // Unsubscribing here stops the view model's event from holding a reference to this
            // view after it leaves the tree, which prevents repeated Loaded events from stacking
            // handlers.
            Unloaded += (_, _) => { if (DataContext is SaleViewModel vm) vm.PropertyChanged -= OnVmChanged; };
        }

        /// <summary>
        /// Runs for every view model property change but acts only on names shaped like "Is…Open".
        /// </summary>
        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Matches names such as IsWeightEntryOpen, IsDiscountPromptOpen and
            // IsShiftOpenPromptOpen. It also fires when a flag turns false, so closing a prompt
            // sends focus back to the scan box.
            if (e.PropertyName is { } p && p.StartsWith("Is") && p.EndsWith("Open")) FocusInput();
        }

        /// <summary>Фокус — в поле открытого окна (вес, новый товар, размен, скидка), без окна — в поле скана.</summary>
        public void FocusInput() => Dispatcher.UIThread.Post(() =>
        {
            // The first matching case wins, so if two flags are true at once the earlier one takes
            // focus (for example, weight entry before discount). The scan picker yields null, so
            // nothing is focused. Any DataContext that is not a SaleViewModel falls through to
            // ScanBox.
            Control? field = DataContext switch
            {
                SaleViewModel { IsWeightEntryOpen: true } => WeightBox,
                SaleViewModel { IsQuickCreateOpen: true } => QuickCreateNameBox,
                SaleViewModel { IsShiftOpenPromptOpen: true } => ShiftFloatBox,
                SaleViewModel { IsDiscountPromptOpen: true } => DiscountBox,
                SaleViewModel { IsScanPickerOpen: true } => null,
                _ => ScanBox
            };
            // Повторный Focus у NumericUpDown забирает фокус у его поля — фокус уже внутри, не трогаем.
            if (field is { IsKeyboardFocusWithin: false }) field.Focus();
        }, DispatcherPriority.Loaded);

        /// <summary>
        /// Every call builds a fresh control tree, so no control is shared between rows. Bindings
        /// without a source resolve against the row's inherited DataContext, the SaleLineVm.
        /// </summary>
        private static class LineTemplate
        {
            public static Control Build()
            {
                // Rows have a fixed height of 76 and only a bottom border, which acts as a
                // separator between lines.
                var row = new Border();
                row.Classes.Add("row");
                row.Height = 76d;
                // Brushes come from dynamic resources, so rows repaint if the PosBorder, PosText
                // and similar resources change at runtime.
                row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("PosBorder"));
                row.BorderThickness = new Thickness(0d, 0d, 0d, 1d);

                // The columns are a 4-pixel accent strip, a name column that takes the remaining
                // width, 200 for the quantity stepper, 160 for the line total and 56 for the
                // remove button.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("4,*,200,160,56")
                };
                row.Child = grid;

                // The accent strip has no Grid.SetColumn call because 0 is the default column. The
                // "accent" class lets styles target it.
                var accent = new Rectangle();
                Grid.SetColumn(accent, 0);
                accent.Classes.Add("accent");
                accent.Bind(Shape.FillProperty, new DynamicResourceExtension("PosBrand"));
                grid.Children.Add(accent);

                var info = new StackPanel();
                Grid.SetColumn(info, 1);
                info.VerticalAlignment = VerticalAlignment.Center;
                info.Margin = new Thickness(16d, 0d, 0d, 0d);
                grid.Children.Add(info);

                var name = new TextBlock();
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PosText"));
                name.FontSize = 18d;
                name.FontWeight = FontWeight.SemiBold;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                info.Children.Add(name);

                var vendor = new TextBlock();
                vendor.Bind(TextBlock.TextProperty, new Binding("Vendor"));
                vendor.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PosBrandDark"));
                vendor.FontSize = 14d;
                vendor.FontWeight = FontWeight.Medium;
                vendor.Margin = new Thickness(0d, 4d, 0d, 0d);
                // The vendor line and the SKU line are mutually exclusive. ShowVendor true shows
                // the vendor, and the "!" negation on the SKU binding shows the SKU otherwise.
                vendor.Bind(Visual.IsVisibleProperty, new Binding("ShowVendor"));
                info.Children.Add(vendor);

                var sku = new TextBlock();
                sku.Bind(TextBlock.TextProperty, new Binding("Sku"));
                sku.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PosTextMuted"));
                sku.FontSize = 14d;
                sku.Margin = new Thickness(0d, 4d, 0d, 0d);
                sku.Bind(Visual.IsVisibleProperty, new Binding("!ShowVendor"));
                info.Children.Add(sku);

                var stockWarning = new StackPanel();
                stockWarning.Orientation = Orientation.Horizontal;
                stockWarning.Spacing = 5d;
                stockWarning.Margin = new Thickness(0d, 4d, 0d, 0d);
                // The warning panel is shown whenever StockWarning is non-null. An empty string
                // still counts as non-null, so the panel would then show only the icon.
                stockWarning.Bind(Visual.IsVisibleProperty, new Binding("StockWarning") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull });
                info.Children.Add(stockWarning);

                var warningIcon = new TextBlock();
                warningIcon.Text = "⚠";
                warningIcon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PosWarn"));
                warningIcon.FontSize = 13d;
                warningIcon.VerticalAlignment = VerticalAlignment.Center;
                stockWarning.Children.Add(warningIcon);

                var warningText = new TextBlock();
                warningText.Bind(TextBlock.TextProperty, new Binding("StockWarning"));
                warningText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PosWarn"));
                warningText.FontSize = 13d;
                warningText.FontWeight = FontWeight.Medium;
                warningText.VerticalAlignment = VerticalAlignment.Center;
                stockWarning.Children.Add(warningText);

                var stepper = new Border();
                Grid.SetColumn(stepper, 2);
                stepper.Height = 44d;
                stepper.Margin = new Thickness(16d, 0d, 16d, 0d);
                stepper.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("PosBorder"));
                stepper.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
                stepper.CornerRadius = new CornerRadius(10d, 10d, 10d, 10d);
                stepper.ClipToBounds = true;
                grid.Children.Add(stepper);

                var stepperGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("44,*,44")
                };
                stepper.Child = stepperGrid;

                // The decrement button sits in stepper column 0 by default.
                var decrement = new Button();
                decrement.Classes.Add("stepbtn");
                decrement.Content = "−";
                // The line's own DataContext has no command; FindAncestor climbs to the
                // ItemsControl and reads DecLineCommand from its DataContext. Placing the row
                // outside an ItemsControl leaves the binding unresolved and the button does
                // nothing.
                decrement.Bind(Button.CommandProperty, new Binding("DataContext.DecLineCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                // An empty Binding passes the row's own SaleLineVm as the command parameter, which
                // tells the shared command which line to change.
                decrement.Bind(Button.CommandParameterProperty, new Binding());
                stepperGrid.Children.Add(decrement);

                var quantity = new TextBlock();
                Grid.SetColumn(quantity, 1);
                // Quantity is shown as the view model formats it; no StringFormat is applied here.
                quantity.Bind(TextBlock.TextProperty, new Binding("Quantity"));
                quantity.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PosText"));
                quantity.FontSize = 17d;
                quantity.FontWeight = FontWeight.SemiBold;
                quantity.HorizontalAlignment = HorizontalAlignment.Center;
                quantity.VerticalAlignment = VerticalAlignment.Center;
                stepperGrid.Children.Add(quantity);

                var increment = new Button();
                Grid.SetColumn(increment, 2);
                increment.Classes.Add("stepbtn");
                increment.FontSize = 20d;
                increment.Content = "+";
                // Resolves the command the same way as decrement, through the ancestor
                // ItemsControl's DataContext.
                increment.Bind(Button.CommandProperty, new Binding("DataContext.IncLineCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                increment.Bind(Button.CommandParameterProperty, new Binding());
                stepperGrid.Children.Add(increment);

                var lineTotal = new TextBlock();
                Grid.SetColumn(lineTotal, 3);
                // N0 gives group separators and no decimals, rounding the value. For example,
                // 12345.6 becomes "12,346 ₸" in a culture that uses commas; the separator follows
                // the current culture.
                lineTotal.Bind(TextBlock.TextProperty, new Binding("LineTotal") { StringFormat = "{0:N0} ₸" });
                lineTotal.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PosText"));
                lineTotal.FontSize = 20d;
                lineTotal.FontWeight = FontWeight.Bold;
                lineTotal.HorizontalAlignment = HorizontalAlignment.Right;
                lineTotal.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(lineTotal);

                var remove = new Button();
                Grid.SetColumn(remove, 4);
                // The button is a fixed 44×44 target, right-aligned inside the 56-wide column.
                remove.Width = 44d;
                remove.Height = 44d;
                remove.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                remove.BorderThickness = new Thickness(0d, 0d, 0d, 0d);
                remove.HorizontalAlignment = HorizontalAlignment.Right;
                remove.VerticalAlignment = VerticalAlignment.Center;
                // Removal goes through the list's view model like the stepper buttons, with the
                // line itself as the parameter.
                remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveLineCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                remove.Bind(Button.CommandParameterProperty, new Binding());
                // The tooltip text reads "Delete".
                ToolTip.SetTip(remove, "Удалить");
                grid.Children.Add(remove);

                // Stretch.Uniform scales the path geometry to fit 20×20 while keeping its aspect
                // ratio. With only a stroke and no fill, it is drawn as an outline.
                var trashIcon = new Path();
                trashIcon.Width = 20d;
                trashIcon.Height = 20d;
                trashIcon.Stretch = Stretch.Uniform;
                trashIcon.Stroke = new ImmutableSolidColorBrush(0xFF9AA7A1u);
                trashIcon.StrokeThickness = 2d;
                trashIcon.StrokeLineCap = PenLineCap.Round;
                trashIcon.StrokeJoin = PenLineJoin.Round;
                trashIcon.Data = Geometry.Parse("M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13");
                remove.Content = trashIcon;

                // The outer Border is the template root the list places for each line.
                return row;
            }
        }
    }
}
