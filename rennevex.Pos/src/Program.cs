using System;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using rennevex.Pos.Services;

namespace rennevex.Pos;

internal static class Program
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
    private const int ATTACH_PARENT_PROCESS = -1;

    /// <summary>Консольные режимы (--probe-hw/--test-print) у оконного приложения:
    /// цепляемся к консоли родителя, чтобы вывод был виден.</summary>
    private static void EnsureConsole()
    {
        // Failure is ignored because the app can run without any parent console. The call is
        // skipped entirely off Windows, where kernel32 does not exist.
        if (OperatingSystem.IsWindows()) { try { AttachConsole(ATTACH_PARENT_PROCESS); } catch { } }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        StartupTrace.Mark("Main");
        PosFormat.Apply();                       // единый формат 1 234 567,80 — до любого окна
        // Attaching to the console must happen before the probe and print runners write anything.
        if (args.Contains("--probe-hw") || args.Contains("--test-print")) EnsureConsole();
        // Tool modes are checked in order and return early, so the first matching flag wins. None
        // of them start the normal shell.
        if (args.Contains("--smoke"))            // смоук-тест: демо-данные, скрин, exit-code
            return Tooling.SmokeRunner.Run(args);
        if (args.Contains("--screenshots"))      // снимки всех экранов для ревью
            return Tooling.ScreenshotRunner.Run(args);
        if (args.Contains("--compare"))
            return Tooling.CompareRunner.Run(args);
        if (args.Contains("--density"))
            return Tooling.ScreenshotRunner.RunDensity(args);
        if (args.Contains("--uitest"))           // авто-проход кликов в реальном окне
            return Tooling.UiTestRunner.Run(args);
        if (args.Contains("--bench"))
            return Tooling.BenchRunner.Run(args);
        if (args.Contains("--probe-hw"))         // диагностика оборудования
            return Tooling.ProbeRunner.Run(args);
        if (args.Contains("--test-print"))       // проверочный чек без корзины: --test-print COM3 | --test-print usb
            return Tooling.ProbeRunner.TestPrint(Array.IndexOf(args, "--test-print") is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : "");
        // --demo-pay implies demo mode, so DemoPay never opens payment without demo data.
        if (args.Contains("--demo") || args.Contains("--demo-pay")) App.DemoMode = true;
        if (args.Contains("--demo-pay")) App.DemoPay = true;   // демо: сразу экран оплаты (для скриншотов)
        // Инициализация сервисов — ФОНОМ с первого мгновения (не на главном потоке,
        // не после окна): UI-поток свободен ещё до запуска Avalonia.
        if (!App.DemoMode)
            App.ServicesTask = System.Threading.Tasks.Task.Run(() => {
                var svcs = new Services.AppServices();
                // прогреваем локальное хранилище — иначе первый ввод ждёт холодный диск
                try { svcs.Store.PendingCount(); svcs.Store.ProductCount(); svcs.Store.GetFavorites(12); } catch { }
                return (Services.AppServices?)svcs;
            });
        StartupTrace.Mark("Avalonia: запуск");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UsePlatformDetect();
        // Демо-режим на Windows: явный программный рендер.
        if (App.DemoMode && OperatingSystem.IsWindows())
            builder = builder.With(new Win32PlatformOptions {
                RenderingMode = new[] { Win32RenderingMode.Software }
            });
        return builder.WithInterFont().LogToTrace();
    }
}
