using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using rennevex.Pos.ViewModels;

namespace rennevex.Pos.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing lets the window see function keys before focused children such as text
        // boxes can consume them; the Delete check below relies on seeing TextBox sources here.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        Brand.ApplyWindowIcon(this);
        Brand.ApplyLogo(this.FindControl<Image>("BrandLogo"));

        // Адаптивная шапка: в окне < 1400 бейджи сжимаются и скрывается точка магазина.
        this.GetObservable(BoundsProperty).Subscribe(new BoundsObserver(_ => ApplyTopBarDensity()));

        // Окно оплаты закрылось — скан снова идёт в поле скана экрана продажи.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(vm.IsPaymentOpen) && !vm.IsPaymentOpen) FocusSale();
                };
        };
        // Кнопки экрана продажи и окна (кассир, «в минусе», весы, «Скрыть», тема) фокус себе не
        // оставляют — иначе Enter сканера нажмёт их снова; кнопки окна оплаты фокус не трогают.
        AddHandler(Button.ClickEvent, (_, _) =>
        {
            if (DataContext is MainWindowViewModel { IsPaymentOpen: false }) FocusSale();
        }, RoutingStrategies.Bubble, true);
    }

    private void FocusSale() => this.GetVisualDescendants().OfType<SaleView>().FirstOrDefault()?.FocusInput();

    private void ApplyTopBarDensity()
    {
        var w = Bounds.Width;
        if (w <= 0) return;
        // Runs on every bounds change, so badge density follows live resizing; a zero width before
        // layout is skipped above.
        if (DataContext is MainWindowViewModel vm) vm.BadgesCompact = w < 1400;
        if (this.FindControl<StackPanel>("StoreMeta") is { } meta)
            meta.IsVisible = w >= 1400;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        // Delete в поле ввода удаляет символ, а не строку чека.
        if (e.Key == Key.Delete && e.Source is TextBox) return;

        var hotkey = e.Key switch
        {
            Key.F1 => "F1",
            Key.F2 => "F2",
            Key.F4 => "F4",
            Key.F7 => "F7",
            Key.F9 => "F9",
            Key.F10 => "F10",
            Key.F12 => "F12",
            Key.Enter when vm.IsPaymentOpen => "F12",   // «Провести» в окне оплаты, где бы ни был фокус
            Key.Escape => "Escape",
            Key.Delete => "Delete",
            _ => null
        };

        if (hotkey is null) return;

        vm.HandleHotkey(hotkey);
        // Marked handled only for mapped keys, so other keys still reach the focused control.
        e.Handled = true;
    }

    /// <summary>
    /// Adapts a delegate to IObserver so bounds changes can be subscribed without extra reactive
    /// helpers.
    /// </summary>
    private sealed class BoundsObserver : IObserver<Rect>
    {
        private readonly Action<Rect> _on;

        public BoundsObserver(Action<Rect> on) => _on = on;

        public void OnCompleted() { }

        public void OnError(Exception error) { }

        public void OnNext(Rect value) => _on(value);
    }
}
