/*
 * Discovers the machine's serial ports and printers and reports their state. Port names from
 * SerialPort.GetPortNames are merged, on Windows, with COM entries found through WMI
 * Win32_PnPEntity. Each port is classified from its description or device name and sorted
 * USB-serial first, then unknown, then Bluetooth, by port number within each group. ListComPorts
 * then probes every non-Bluetooth port with an open-close bounded by a timeout, and treats access
 * denied as busy. Printers come from WMI Win32_Printer on Windows only, with a job count for each
 * printer from Win32_PrintJob.
 */
using System.IO.Ports;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace rennevex.Pos.Core.Hardware;

/// <summary>Естественная сортировка портов + описание + классификация (USB-Serial / Bluetooth / неизвестный).
/// Листинг: Bluetooth-порты не открываем; остальные: open-close с hard-timeout 1 с.</summary>
public static class HardwareProbe
{
    public enum PortKind { UsbSerial, Unknown, Bluetooth }
    /// <summary>
    /// Matched as substrings of the upper-cased description, not as whole words.
    /// </summary>
    private static readonly string[] UsbSerialMarkers = [
        "CH340", "CH341", "USB-SERIAL", "USB SERIAL", "PROLIFIC", "FTDI", "FT232", "CP210",
        "SILICON LABS", "USB2.0-SER", "USBSER"];
    private static readonly string[] BluetoothMarkers = [
        "BLUETOOTH", "BTHENUM", "ПО СОЕДИНЕНИЮ BLUETOOTH", "RFCOMM", "STANDARD SERIAL OVER BLUETOOTH"];

    public sealed record PortDesc(string Port, PortKind Kind, string? Description);

    public sealed record ComPortInfo(string Port, bool Busy, string? Description, string? Vid, string? Pid,
        string? Manufacturer, string? OpenError, PortKind Kind = PortKind.Unknown);

    public static PortKind Classify(string port, string description)
    {
        var d = (description ?? "").ToUpperInvariant();
        var b = port.ToUpperInvariant();
        // Bluetooth is tested first, so a description holding both a Bluetooth marker and "USB
        // SERIAL" classifies as Bluetooth.
        if (BluetoothMarkers.Any(m => d.Contains(m))) return PortKind.Bluetooth;
        if (UsbSerialMarkers.Any(m => d.Contains(m))) return PortKind.UsbSerial;
        // Fallback by device name when no description marker matches, e.g. "/dev/ttyUSB0" or
        // "/dev/ttyACM1" gives UsbSerial.
        if (b.Contains("TTYUSB") || b.Contains("TTYACM")) return PortKind.UsbSerial;
        return PortKind.Unknown;
    }

    /// <summary>Все порты: SerialPort.GetPortNames() + WMI COM-список.</summary>
    public static List<PortDesc> ClassifyPorts()
    {
        var com = OperatingSystem.IsWindows() ? QueryComWmi() : new();
        var names = SafePortNames();
        // Adds COM ports that WMI knows but GetPortNames missed; names are compared
        // case-insensitively.
        foreach (var (comName, _, _, _, _) in com)
            if (!names.Contains(comName, StringComparer.OrdinalIgnoreCase)) names.Add(comName);
        names = names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(NaturalOrder).ToList();
        var res = new List<PortDesc>();
        foreach (var p in names)
        {
            // With no WMI match, FirstOrDefault returns the default tuple whose Name is null, so
            // Classify relies on the port name alone.
            var d = com.FirstOrDefault(x => string.Equals(x.Port, p, StringComparison.OrdinalIgnoreCase)).Name;
            res.Add(new(p, Classify(p, d), d));
        }
        // E.g. COM10 UsbSerial, COM3 Unknown, COM2 Bluetooth and COM4 UsbSerial sort as COM4,
        // COM10, COM3, COM2.
        return res.OrderBy(x => x.Kind == PortKind.UsbSerial ? 0 : x.Kind == PortKind.Unknown ? 1 : 2)
                  .ThenBy(x => NaturalOrder(x.Port)).ToList();
    }

    /// <returns>(busy, timedOut, message)</returns>
    public static (bool busy, bool timedOut, string? message) OpenCloseBounded(string port, int timeoutMs = 1000)
    {
        SerialPort? sp = null;
        // sp is set inside the task so the caller can dispose the port on timeout; it may still be
        // null if the task has not reached that line.
        var task = Task.Run(() =>
        {
            var p = new SerialPort(port) { ReadTimeout = 300, WriteTimeout = 300 };
            sp = p;
            p.Open();
            p.Close();
        });
        // On timeout the task is not cancelled and keeps running; the result is busy false,
        // timedOut true.
        if (!task.Wait(timeoutMs))
        {
            try { sp?.Dispose(); } catch { /* ignore */ }
            return (false, true, $"таймаут открытия (> {timeoutMs} мс)");
        }
        if (task.IsFaulted)
        {
            // GetBaseException unwraps the AggregateException that Wait leaves on the task.
            var e = task.Exception?.GetBaseException();
            if (e is UnauthorizedAccessException) return (true, false, "занят другой программой (Access denied)");
            return (false, false, $"{e?.GetType().Name}: {e?.Message}");
        }
        return (false, false, null);
    }

    /// <summary>Классифицируем порты; USB-Serial/Unknown проверяем через OpenCloseBounded; Bluetooth-порты не открываем.</summary>
    public static List<ComPortInfo> ListComPorts()
    {
        // WMI is queried again because PortDesc carries no VID, PID or manufacturer.
        var all = OperatingSystem.IsWindows() ? QueryComWmi() : new();
        var res = new List<ComPortInfo>();
        foreach (var pc in ClassifyPorts())
        {
            var wmi = all.FirstOrDefault(x => string.Equals(x.Port, pc.Port, StringComparison.OrdinalIgnoreCase));
            if (pc.Kind == PortKind.Bluetooth)
            {
                // When WMI has no entry, the default tuple gives null VID, PID and manufacturer.
                res.Add(new(pc.Port, false, pc.Description ?? wmi.Name, wmi.Vid, wmi.Pid, wmi.Manufacturer,
                    "Bluetooth-порт (при листинге не открывается)", pc.Kind));
                continue;
            }
            // Probes run one after another, each up to 1000 ms, so N hanging ports can take about
            // N seconds.
            var (busy, _, msg) = OpenCloseBounded(pc.Port);
            res.Add(new(pc.Port, busy, pc.Description ?? wmi.Name, wmi.Vid, wmi.Pid, wmi.Manufacturer, msg, pc.Kind));
        }
        return res;
    }

    /// <summary>SerialPort.GetPortNames() может бросить — safe.</summary>
    private static List<string> SafePortNames()
    {
        // Duplicate names are dropped; any exception yields an empty list.
        try { return SerialPort.GetPortNames().Distinct().ToList(); } catch { return new(); }
    }

    /// <summary>
    /// Uses the first run of digits: "COM12" gives 12. Names without digits, or with digits too
    /// long for an int, get 9999 and sort last.
    /// </summary>
    private static int NaturalOrder(string p)
        => int.TryParse(Regex.Match(p, @"\d+").Value, out var n) ? n : 9999;

    /// <summary>Возвращает (busy, message).</summary>
    public static (bool busy, string? message) TryOpenClose(string port)
    {
        try
        {
            // Unlike OpenCloseBounded this has no overall timeout, and using disposes the port on
            // every path.
            using var p = new SerialPort(port) { ReadTimeout = 300, WriteTimeout = 300 };
            p.Open();
            p.Close();
            return (false, null);
        }
        catch (UnauthorizedAccessException) { return (true, "занят другой программой (Access denied)"); }
        catch (Exception e) { return (false, $"{e.GetType().Name}: {e.Message}"); }
    }

    [SupportedOSPlatform("windows")]
    private static List<(string Port, string Name, string? Vid, string? Pid, string? Manufacturer)> QueryComWmi()
    {
        var list = new List<(string, string, string?, string?, string?)>();
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, Description, Manufacturer FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (System.Management.ManagementBaseObject o in s.Get())
            {
                var name = o["Name"]?.ToString() ?? "";
                // Extracts "COM7" from a name such as "USB-SERIAL CH340 (COM7)"; entries without
                // that pattern are skipped.
                var m = Regex.Match(name, @"\((COM\d+)\)");
                if (!m.Success) continue;
                var pnp = o["PNPDeviceID"]?.ToString() ?? "";
                // A VID or PID is kept only when exactly four hex digits follow "VID_" or "PID_";
                // otherwise it is null.
                var vid = Regex.Match(pnp, @"VID_([0-9A-Fa-f]{4})").Groups[1].Value;
                var pid = Regex.Match(pnp, @"PID_([0-9A-Fa-f]{4})").Groups[1].Value;
                list.Add((m.Groups[1].Value, name, vid.Length == 4 ? vid : null, pid.Length == 4 ? pid : null,
                          o["Manufacturer"]?.ToString()));
            }
        }
        catch { /* ignore */ }
        return list;
    }

    // ===== Printers =====
    public sealed record PrinterInfo(string Name, string? Port, string? Driver, bool IsDefault, bool Offline, int QueueJobs);

    /// <summary>
    /// Non-Windows platforms get an empty list.
    /// </summary>
    public static List<PrinterInfo> ListPrinters()
        => !OperatingSystem.IsWindows() ? new List<PrinterInfo>() : QueryPrintersWmi();

    [SupportedOSPlatform("windows")]
    private static List<PrinterInfo> QueryPrintersWmi()
    {
        var r = new List<PrinterInfo>();
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT Name, PortName, DriverName, Default, WorkOffline FROM Win32_Printer");
            foreach (System.Management.ManagementBaseObject o in s.Get())
            {
                var name = o["Name"]?.ToString() ?? "";
                var jobs = 0;
                try
                {
                    // Counts jobs whose Name starts with the printer name followed by a comma. The
                    // name is escaped so that "[", "%" and "_" match literally, e.g. "HP_1"
                    // becomes "HP[_]1", and backslashes and quotes stay valid inside the quoted
                    // WQL string. If this query fails, jobs stays 0.
                    using var j = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob WHERE Name LIKE '" + EscapeWqlLike(name) + ",%'");
                    jobs = j.Get().Count;
                }
                catch { /* ignore */ }
                r.Add(new PrinterInfo(name, o["PortName"]?.ToString(), o["DriverName"]?.ToString(),
                    o["Default"] as bool? ?? false, o["WorkOffline"] as bool? ?? false, jobs));
            }
        }
        catch { /* ignore */ }
        return r;
    }

    /// <summary>Экранирование значения для WQL LIKE в одинарных кавычках.</summary>
    private static string EscapeWqlLike(string value)
        => value.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")
                .Replace("\\", "\\\\").Replace("'", "\\'");
}
