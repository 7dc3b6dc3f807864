/*
 * Chooses and builds the main window at startup. In demo mode it uses a sample view model,
 * optionally with the payment screen already open. Otherwise it waits for `ServicesTask` or builds
 * services itself, applies the saved dark theme, and creates the window. Startup trace marks are
 * recorded up to the point where the UI goes idle, and then flushed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;

using rennevex.Pos.Services;
using rennevex.Pos.ViewModels;
using rennevex.Pos.Views;

namespace rennevex.Pos;

public partial class App : Application
{
    /// <summary>Режим смоук-теста: демо-данные, без сервера.</summary>
    public static bool DemoMode { get; set; }

    /// <summary>Демо: сразу открыть экран оплаты (для скриншотов).</summary>
    public static bool DemoPay { get; set; }

    public override void Initialize()
    {
        StartupTrace.Mark("App.Initialize");
        AvaloniaXamlLoader.Load(this);
        StartupTrace.Mark("App: стили загружены");
    }

    /// <summary>Сервисы уже инициализируются фоном в Program (см. ServicesTask) —
    /// здесь только дожидаемся готового результата.</summary>
    public static System.Threading.Tasks.Task<AppServices?>? ServicesTask { get; set; }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (DemoMode)
            {
                var demoVm = new MainWindowViewModel();
                // Setting the sample payment and the open flag before the window exists means the
                // window's first render already shows the payment screen.
                if (DemoPay)           // демо: сразу экран оплаты+печати — для скриншотов
                {
                    demoVm.Payment = PaymentViewModel.SampleCash();
                    demoVm.IsPaymentOpen = true;
                }
                desktop.MainWindow = new MainWindow { DataContext = demoVm, WindowState = WindowState.Maximized };
            }
            else
            {
                StartupTrace.Mark("сервисы: начало");
                // `GetResult` blocks the UI thread until background initialization finishes. If no
                // task was set, or it returned null, services are built here synchronously.
                var services = ServicesTask?.GetAwaiter().GetResult() ?? new AppServices();
                StartupTrace.Mark("сервисы: готовы (база, токены)");
                // сохранённая тема (Светлая/Тёмная) — без вспышек при запуске
                try
                {
                    // The theme is set before the window is created so the first frame already
                    // uses it. Any store failure is swallowed and the default theme remains.
                    if (services.Store.GetKv("device.theme") == "Dark")
                        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
                } catch { }
                var vm = new MainWindowViewModel(services);
                StartupTrace.Mark("модель окна");
                var win = new MainWindow { DataContext = vm };
                StartupTrace.Mark("окно создано");
                win.Opened += (_, _) =>
                {
                    StartupTrace.Mark("окно открыто");
                    win.RequestAnimationFrame(__ => StartupTrace.Mark("первый кадр"));
                    // `ApplicationIdle` runs only after higher-priority dispatcher work drains, so
                    // this mark records when the interface became responsive, after which the
                    // trace is written out.
                    Dispatcher.UIThread.Post(() => {
                        StartupTrace.Mark("интерфейс свободен");
                        StartupTrace.Flush();
                    }, DispatcherPriority.ApplicationIdle);
                };
                desktop.MainWindow = win;
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
