using System.Runtime.InteropServices;
using rennevex.Pos.Core.Hardware;
using rennevex.Pos.Hardware;

namespace rennevex.Pos.Tooling;

/// <summary>
/// Диагностика оборудования без окна: COM-порты, принтеры, поиск весов; проверочный чек на принтер.
/// Запуск: POS --probe-hw | POS --test-print COM3 | usb | tcp:127.0.0.1:9100 | /dev/usb/lp0.
/// </summary>
public static class ProbeRunner
{
    /// <summary>
    /// Returns 0 once the probe has run; finding no ports, printers or scale is a result, not a
    /// failure.
    /// </summary>
    public static int Run(string[] args)
    {
        Console.WriteLine("=== Диагностика оборудования ===");
        Console.WriteLine($"ОС: {RuntimeInformation.OSDescription}");

        var ports = HardwareProbe.ListComPorts();
        Console.WriteLine($"COM-порты: {ports.Count}");
        foreach (var p in ports)
            Console.WriteLine($"  {p.Port} [{p.Kind}] {(p.Busy ? "занят" : "свободен")}"
                + (p.Description is null ? "" : $" — {p.Description}")
                + (p.Vid is null ? "" : $" VID {p.Vid} PID {p.Pid}")
                + (p.OpenError is null || p.Busy ? "" : $" ({p.OpenError})"));

        // The printer list comes from WMI, so off Windows it is always empty.
        var printers = HardwareProbe.ListPrinters();
        Console.WriteLine($"Принтеры: {printers.Count}");
        foreach (var p in printers)
            Console.WriteLine($"  {p.Name}{(p.IsDefault ? " (по умолчанию)" : "")} порт {p.Port}, драйвер {p.Driver}"
                + (p.Offline ? ", отключён" : "") + $", в очереди {p.QueueJobs}");

        // Same search as the header's scale button; the log lines go to the console.
        Console.WriteLine("Поиск весов:");
        var r = ScaleAutodiscovery.Discover(s => Console.WriteLine("  " + s));
        Console.WriteLine(r.Device is { } d
            ? $"Весы: {d.Port}, {d.Baud}, {d.Proto}, вес {d.SampleKg:0.###} кг"
            : $"Весы: не найдены (проверено портов: {r.ScannedPorts.Count})");
        return 0;
    }

    /// <summary>
    /// Prints a check receipt with no cart. "usb" stands for the Linux USB printer device
    /// /dev/usb/lp0; any other target goes to <see cref="EscPosReceiptPrinter"/> as given.
    /// Returns 0 when the bytes were sent, 1 when printing failed, 2 when no target was given.
    /// </summary>
    public static int TestPrint(string target)
    {
        if (string.IsNullOrWhiteSpace(target) || target.StartsWith("--"))
        {
            Console.WriteLine("Не указан принтер: --test-print COM3 | usb | tcp:127.0.0.1:9100 | /dev/usb/lp0");
            return 2;
        }
        if (string.Equals(target, "usb", StringComparison.OrdinalIgnoreCase)) target = "/dev/usb/lp0";

        var printer = new EscPosReceiptPrinter(target);
        var doc = new ReceiptDoc { Title = "ПРОВЕРКА ПЕЧАТИ" };
        doc.Add("Проверочный чек без продажи", center: true);
        doc.Add($"Принтер: {printer.Name}");
        doc.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        doc.Separator();
        doc.Add("Кириллица: АБВГДЕЁЖЗ абвгдеёжз");
        doc.Add("Строка с ценой", "1 234,56");
        doc.Add("ИТОГО", "1 234,56", bold: true, big: true);
        doc.Separator();
        doc.Add("Печать работает", center: true);

        try
        {
            printer.PrintAsync(doc).GetAwaiter().GetResult();
            Console.WriteLine($"Проверочный чек отправлен: {printer.Name}");
            return 0;
        }
        catch (Exception e)
        {
            var why = e switch
            {
                FileNotFoundException or DirectoryNotFoundException => "устройство не найдено",
                UnauthorizedAccessException => "нет доступа к устройству (занято или нет прав)",
                System.Net.Sockets.SocketException => "принтер по сети не отвечает",
                IndexOutOfRangeException or FormatException => "адрес вида tcp:host:port",
                _ => "ошибка печати",
            };
            Console.WriteLine($"Чек не напечатан ({target}): {why} — {e.Message}");
            return 1;
        }
    }
}
