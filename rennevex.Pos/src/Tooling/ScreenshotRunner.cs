/*
 * Renders the point-of-sale screens off-screen with Avalonia's headless platform and Skia, saves
 * each as a PNG, and builds an HTML gallery page over the results. Run sets up the app once, then
 * walks a list of Shot records, each a factory that builds a fresh view or main window bound to
 * sample view-model data, and captures it at two sizes. RunDensity captures only the main sale
 * window at four sizes. Run then passes its list of file names and captions to WriteGallery, which
 * also adds groups from before/, windows/ and density/ subfolders when they hold PNGs.
 * FindRepoRoot supplies the default output folder when the command line names none.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using rennevex.Pos.ViewModels;
using rennevex.Pos.Views;

namespace rennevex.Pos.Tooling;

/// <summary>
/// Полноэкранные скриншоты POS-кассы: все процессы кассы.
/// Рендер через Avalonia headless + Skia + шрифт Inter (WithInterFont).
/// Скриншотятся LoginView/ShiftView/ReturnView и MainWindow с оболочкой (продажа, оплата, статус-бар).
/// Запуск: `dotnet rennevex.Pos.dll --screenshots [dir]`.
/// </summary>
public static class ScreenshotRunner
{
    /// <summary>Имя кадра и заготовка. Возвращает Control — либо окно, либо UserControl, который оборачивается в окно.</summary>
    private sealed record Shot(string Name, string Caption, Func<Control> Build);

    /// <summary>
    /// Entry point for the full set of frames; it returns 0 whether or not every frame was actually
    /// captured.
    /// </summary>
    public static int Run(string[] args)
    {
        // The output folder is the first argument after "--screenshots" that does not start with
        // "--", searched through all remaining arguments: ["--screenshots","--x","out"] gives
        // "out". With no such value, or no flag at all, it falls back to docs/pos-screenshots
        // under the repository root.
        var dir = args.SkipWhile(a => a != "--screenshots")
                       .Skip(1)
                       .FirstOrDefault(a => !a.StartsWith("--"))
                  ?? Path.Combine(FindRepoRoot(), "docs", "pos-screenshots");
        // CreateDirectory does nothing when the folder already exists, so a rerun overwrites
        // frames that have the same names.
        Directory.CreateDirectory(dir);

        // Шрифт как в стилях: fontFamily Inter.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();

        // Экранные кадры: что и где кассир видит.
        var shots = new List<Shot>
        {
            new("01-login", "Вход кассира (адрес сервера, логин, пароль)",
                () => new LoginView { DataContext = LoginViewModel.Sample() }),
            new("01b-login-pin", "Быстрый вход по PIN (зарегистрированное устройство)",
                () => new LoginView { DataContext = LoginViewModel.SamplePin() }),
            new("02-shift-open", "Смена: Z-отчёт/состояние смены",
                () => new ShiftView { DataContext = ShiftViewModel.Sample() }),
            new("03-sale-empty", "Продажа: пустой чек, ожидание сканирования (с оболочкой)",
                () => ShellWith(EmptySale())),
            new("04-sale-items", "Продажа: чек с товарами + избранное (с оболочкой)",
                () => new MainWindow { DataContext = new MainWindowViewModel() }),
            new("05-payment-cash", "Оплата наличными со сдачей",
                () => PayScrim(PaymentViewModel.SampleCash())),
            new("06-payment-mixed", "Оплата смешанная (нал+карта)",
                () => PayScrim(PaymentViewModel.SampleMixed())),
            new("07-return", "Возврат по чеку (выбор позиций)",
                () => new ReturnView { DataContext = ReturnViewModel.Sample() }),
            new("08-shift-z", "Z-отчёт при закрытии (должно/факт/разница)",
                () => new ShiftView { DataContext = ShiftViewModel.SampleClosed() }),
            new("09-shell-offline", "Статус-бар: нет связи, чеки в очереди",
                () => ShellOffline()),
            new("10-shell-online", "Статус-бар: на связи, очередь пуста",
                () => ShellOnline()),
            new("11-shell-dark", "Тёмная тема (опция в настройках, не по умолчанию)",
                () => ShellDark()),
        };

        // Два разрешения — «ничего не перекрывается» проверяется обоими.
        var sizes = new[] { ("1920x1080", 1920, 1080), ("1366x768", 1366, 768) };
        // Holds one (file, caption) pair per frame, in capture order: 12 shots × 2 sizes gives 24
        // entries and a gallery count of 24.
        var manifest = new List<(string File, string Title)>();

        foreach (var shot in shots)
        {
            // Build is called again for each size, so no control or view model is shared between
            // the two frames of a shot.
            foreach (var (tag, w, h) in sizes)
            {
                var content = shot.Build();
                // Factories that return a MainWindow are used as they are; a bare view is wrapped
                // in a borderless window, so the frame shows only that view.
                var window = content as Window ?? new Window
                {
                    Content = content,
                    SystemDecorations = SystemDecorations.None,
                };
                // The size is set before Show, so the first layout pass already uses the target
                // resolution.
                window.Width = w;
                window.Height = h;
                window.Show();
                // Each RunJobs call processes the dispatcher work queued so far, such as layout
                // and binding updates. Four passes give work queued by an earlier pass a chance to
                // run before the capture.
                Dispatcher.UIThread.RunJobs();
                for (var i = 0; i < 3; i++) Dispatcher.UIThread.RunJobs();

                // If no frame is returned, the save below is skipped, but the manifest entry is
                // still added.
                var frame = window.CaptureRenderedFrame();
                // For example, the shot "05-payment-cash" at the 1366x768 size is saved as
                // "05-payment-cash-1366x768.png".
                var file = $"{shot.Name}-{tag}.png";
                frame?.Save(Path.Combine(dir, file));
                // The gallery caption is the shot caption with the size tag appended in
                // parentheses.
                manifest.Add((file, $"{shot.Caption} ({tag})"));
                // Each window is closed right after its capture, so only one headless window
                // exists at a time.
                window.Close();
                Console.WriteLine($"[shot] {file}");
            }
        }

        // The gallery is written only after every frame is saved, into the same folder.
        WriteGallery(dir, manifest);
        Console.WriteLine($"[done] {manifest.Count} кадров → {dir}");
        return 0;
    }

    /// <summary>
    /// Адаптивность: главный экран продажи (MainWindow) на 1280x720, 1280x800, 1366x768 и 1920x1080,
    /// чтобы проверить, что панели не перекрывают друг друга и кнопки не обрезаются.
    /// </summary>
    public static int RunDensity(string[] args)
    {
        // The same argument rule as in Run, keyed on "--density". The default,
        // docs/pos-screenshots/density, is the subfolder that WriteGallery scans when Run uses its
        // own default folder.
        var dir = args.SkipWhile(a => a != "--density")
                       .Skip(1)
                       .FirstOrDefault(a => !a.StartsWith("--"))
                  ?? Path.Combine(FindRepoRoot(), "docs", "pos-screenshots", "density");
        Directory.CreateDirectory(dir);

        // This setup is the same as in Run, so a frame from either entry point uses the same
        // renderer and font.
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();

        // Only the main window with a default-constructed view model is captured, once per size.
        foreach (var (tag, w, h) in new[]
        {
            ("1280x720", 1280, 720),
            ("1280x800", 1280, 800),
            ("1366x768", 1366, 768),
            ("1920x1080", 1920, 1080),
        })
        {
            var window = new MainWindow { DataContext = new MainWindowViewModel() };
            window.Width = w;
            window.Height = h;
            window.Show();
            // Six dispatcher passes here, against four in Run, before the frame is taken.
            for (var i = 0; i < 6; i++) Dispatcher.UIThread.RunJobs();

            var frame = window.CaptureRenderedFrame();
            // These frames go into no manifest, and no gallery is written here. They appear in
            // index.html only when Run later finds them in its density/ subfolder.
            frame?.Save(Path.Combine(dir, $"sale-{tag}.png"));
            window.Close();
            Console.WriteLine($"[density] sale-{tag}.png");
        }

        Console.WriteLine($"[done] density → {dir}");
        return 0;
    }

    private static SaleViewModel EmptySale() => new();

    private static Control ShellWith(SaleViewModel sale)
    {
        // The shell is given the sale page explicitly as CurrentPage, instead of whatever page its
        // view model starts with.
        var vm = new MainWindowViewModel { CurrentPage = sale };
        return new MainWindow { DataContext = vm };
    }

    private static Control PayScrim(PaymentViewModel pay)
    {
        // The payment screen is shown by opening the payment state on the shell view model, so it
        // is drawn over the full main window instead of on its own.
        var vm = new MainWindowViewModel { Payment = pay, IsPaymentOpen = true };
        return new MainWindow { DataContext = vm };
    }

    private static Control ShellOffline()
    {
        // Тот же полный UI, но связи нет и чеки в очереди — это видно в статус-баре.
        var vm = new MainWindowViewModel
        {
            IsOnline = false,
            QueueCount = 3,
            CashierName = "Пётр Кассиров",
            ShiftNumber = "С-2026-000001",
        };
        return new MainWindow { DataContext = vm };
    }

    private static Control ShellOnline()
    {
        // This uses the same cashier and shift values as the offline shell; only IsOnline and
        // QueueCount differ, so frames 09 and 10 differ only in the status bar.
        var vm = new MainWindowViewModel
        {
            IsOnline = true,
            QueueCount = 0,
            CashierName = "Пётр Кассиров",
            ShiftNumber = "С-2026-000001",
        };
        return new MainWindow { DataContext = vm };
    }

    private static Control ShellDark()
    {
        // Тёмная тема: переключается ThemeVariant приложения, вёрстка оболочки та же.
        var app = Application.Current;
        // The theme is set on the whole application and never reset, so every window built after
        // this renders dark. That is why the dark shot must stay last in the list; both of its
        // sizes are meant to be dark. When there is no current application, nothing is changed.
        if (app is not null) app.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;

        var vm = new MainWindowViewModel
        {
            IsOnline = true,
            QueueCount = 0,
            CashierName = "Пётр Кассиров",
            ShiftNumber = "С-2026-000001",
        };
        return new MainWindow { DataContext = vm };
    }

    /// <summary>
    /// index.html в папке кадров — открывается в браузере со всеми кадрами, плюс группы из подпапок
    /// before/, windows/ и density/, если они есть.
    /// </summary>
    private static void WriteGallery(string dir, List<(string File, string Title)> shots)
    {
        // The whole page is built in memory and written once at the end.
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>Касса food-market — скриншоты</title>");
        sb.Append("<style>body{font:14px system-ui,Segoe UI,Roboto;margin:0;background:#0f172a;color:#e2e8f0}header{padding:18px 24px;background:#1e293b}h1{margin:0;font-size:20px}.grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(420px,1fr));gap:16px;padding:20px}figure{margin:0;background:#1e293b;border:1px solid #334155;border-radius:10px;overflow:hidden}img{width:100%;display:block;background:#000;cursor:zoom-in}figcaption{padding:8px 10px;color:#cbd5e1;font-size:13px}</style></head><body>");
        // The count in the header is the number of manifest entries, including any whose frame
        // could not be saved.
        sb.Append($"<header><h1>Касса food-market — скриншоты процессов</h1><div style=\"color:#94a3b8\">Светлая тема (Avalonia/Skia, headless, Linux) — 1920×1080 и 1366×768. Кадров: {shots.Count}</div></header>");

        // Текущие кадры (светлая тема) — первая группа.
        sb.Append("<header style=\"background:#eef2f0;color:#0f1f17\"><h1 style=\"color:#16a34a\">Стало (светлая тема)</h1></header>");
        sb.Append("<div class=\"grid\">");
        // File names are inserted as they are, while captions are HTML-encoded. The names come
        // from the Shot names plus the size tags.
        foreach (var (file, title) in shots)
        {
            sb.Append($"<figure><a href=\"{file}\" target=\"_blank\"><img src=\"{file}\" loading=\"lazy\"></a>");
            sb.Append($"<figcaption>{System.Net.WebUtility.HtmlEncode(title)}</figcaption></figure>");
        }
        sb.Append("</div>");

        // Прежние экраны (тёмная тема) — для сравнения «было → стало», если папка before/ есть.
        var beforeDir = Path.Combine(dir, "before");
        // A missing folder, or one with no PNG files, adds no section at all.
        if (Directory.Exists(beforeDir))
        {
            // Files are ordered by their full path string, so within one folder the order follows
            // the file names.
            var beforeShots = Directory.GetFiles(beforeDir, "*.png").OrderBy(f => f).ToList();
            if (beforeShots.Count > 0)
            {
                sb.Append("<header style=\"background:#1e293b;margin-top:8px\"><h1 style=\"color:#e2e8f0\">Было (тёмная тема)</h1><div style=\"color:#94a3b8\">для сравнения — прежний мрачный интерфейс</div></header>");
                sb.Append("<div class=\"grid\" style=\"background:#0f172a\">");
                foreach (var path in beforeShots)
                {
                    var name = Path.GetFileName(path);
                    // Links are relative to index.html, so the gallery keeps working when the
                    // whole folder is moved or copied.
                    var href = "before/" + name;
                    sb.Append($"<figure style=\"background:#1e293b;border-color:#334155\"><a href=\"{href}\" target=\"_blank\"><img src=\"{href}\" loading=\"lazy\"></a><figcaption style=\"color:#cbd5e1\">{System.Net.WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(path))}</figcaption></figure>");
                }
                sb.Append("</div>");
            }
        }

        // Кадры реального окна Windows, если папка windows/ есть.
        var winDir = Path.Combine(dir, "windows");
        if (Directory.Exists(winDir))
        {
            var winShots = Directory.GetFiles(winDir, "*.png").OrderBy(f => f).ToList();
            if (winShots.Count > 0)
            {
                sb.Append("<header style=\"margin-top:8px\"><h1>Windows 11 — реальное окно</h1><div style=\"color:#94a3b8\">Снято на Windows 11 (VM, software-рендер — у VM нет GPU; консоль 1280×800). Подтверждает нативный рендер: кириллица, формат чисел «3 362 ₸», кнопки без обрезки. Высокое разрешение 1366/1920 — в headless-кадрах выше (тот же движок Avalonia/Skia/Inter).</div></header>");
                sb.Append("<div class=\"grid\">");
                foreach (var path in winShots)
                {
                    var name = Path.GetFileName(path);
                    var href = "windows/" + name;
                    // The caption is chosen from the file name: a name containing "pay" in any
                    // letter case, such as "Win-PAY-1.png", is labelled as the payment screen, and
                    // any other name as the sale screen.
                    var caption = Path.GetFileNameWithoutExtension(path).Contains("pay", StringComparison.OrdinalIgnoreCase) ? "экран оплаты" : "экран продажи";
                    sb.Append($"<figure><a href=\"{href}\" target=\"_blank\"><img src=\"{href}\" loading=\"lazy\"></a>");
                    sb.Append($"<figcaption>Windows 11 — {caption} (реальное окно)</figcaption></figure>");
                }
                sb.Append("</div>");
            }
        }

        // Адаптивность: экран продажи в разных разрешениях, если папка density/ есть.
        var densityDir = Path.Combine(dir, "density");
        if (Directory.Exists(densityDir))
        {
            var densityShots = Directory.GetFiles(densityDir, "*.png").OrderBy(f => f).ToList();
            if (densityShots.Count > 0)
            {
                sb.Append("<header style=\"margin-top:8px\"><h1>Адаптив — одно разрешение на кадр</h1><div style=\"color:#94a3b8\">Правая панель сжимается по высоте (меньше отступы, скрыт блок «Последний чек», кнопки 44px), шапка — по ширине (сокращение чипов). Ничего не перекрывается на 1280×720/800, 1366×768, 1920×1080.</div></header>");
                sb.Append("<div class=\"grid\">");
                foreach (var path in densityShots)
                {
                    var name = Path.GetFileName(path);
                    var href = "density/" + name;
                    sb.Append($"<figure><a href=\"{href}\" target=\"_blank\"><img src=\"{href}\" loading=\"lazy\"></a>");
                    // Density frames are captioned with their file name without the extension,
                    // such as "sale-1280x720".
                    sb.Append($"<figcaption>{System.Net.WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(path))}</figcaption></figure>");
                }
                sb.Append("</div>");
            }
        }

        sb.Append("</body></html>");
        // Any existing index.html in the folder is overwritten.
        File.WriteAllText(Path.Combine(dir, "index.html"), sb.ToString());
    }

    /// <summary>
    /// Walks up from the application's base directory to the first folder that holds the solution
    /// file named below. If no ancestor has it, the current working directory is used, so the
    /// default output then lands under that directory.
    /// </summary>
    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "food-market.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? Directory.GetCurrentDirectory();
    }
}
