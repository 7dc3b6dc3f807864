/*
 * Turns a receipt model into printer output and puts weight sources behind scale interfaces.
 * Callers fill a ReceiptDoc with formatted lines. The ESC/POS printer encodes it as a command byte
 * stream and writes it to a TCP socket or a device file. The fallback printer lays out the same
 * lines as plain text in a timestamped file. Both paths use EscPos.Pad for two-column alignment,
 * so WidthChars sets the line width in each. Scales either return a value that was entered by hand
 * or read a serial port with a chosen protocol.
 */
using System.Net.Http.Json;
using System.Text;

namespace rennevex.Pos.Hardware;

/// <summary>Печать чеков. Все источники печати идут через IReceiptPrinter, устройства взаимозаменяемы.</summary>

public sealed record ReceiptLine(string Left, string? Right = null, bool Bold = false, bool Big = false, bool Center = false);

public sealed class ReceiptDoc
{
    public string Title { get; init; } = "";
    public List<ReceiptLine> Lines { get; } = new();
    public int WidthChars { get; init; } = 48; // 80 мм
    public void Add(string left, string? right = null, bool bold = false, bool big = false, bool center = false)
        => Lines.Add(new ReceiptLine(left, right, bold, big, center));
    /// <summary>
    /// The separator has WidthChars dashes, and WidthChars is init-only, so the separator matches
    /// the width that Pad uses for the same document.
    /// </summary>
    public void Separator() => Lines.Add(new ReceiptLine(new string('-', WidthChars)));
}

public static class EscPos
{
    // Кодировка ESC/POS принтеров по умолчанию — CP866, а не UTF-8: без перекодирования кириллица печатается «кракозябрами».
    private static readonly Encoding Cp866 = CodePagesEncodingProvider.Instance.GetEncoding(866) ?? Encoding.UTF8;

    public static byte[] Build(ReceiptDoc doc)
    {
        var buf = new List<byte>();
        // Alignment, bold and size are sent again before every line, so a line never inherits the
        // formatting of the line before it.
        void Mode(bool bold, bool big, bool center)
        {
            buf.AddRange(new byte[] { 0x1B, 0x61, (byte)(center ? 1 : 0) });      // выравнивание
            buf.AddRange(new byte[] { 0x1B, 0x45, (byte)(bold ? 1 : 0) });        // жирный
            buf.AddRange(new byte[] { 0x1D, 0x21, (byte)(big ? 0x11 : 0x00) });   // двойная ширина/высота
        }
        void Line(string s) { buf.AddRange(Cp866.GetBytes(s)); buf.Add(0x0A); }

        buf.AddRange(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 0x11 });                // init, кодовая страница CP866
        if (!string.IsNullOrEmpty(doc.Title)) { Mode(true, true, true); Line(doc.Title); }
        foreach (var line in doc.Lines)
        {
            Mode(line.Bold, line.Big, line.Center);
            // Lines without a right part are sent as they are, with no trimming to WidthChars.
            Line(line.Right is null ? line.Left : Pad(line.Left, line.Right, doc.WidthChars));
        }
        // Formatting is reset before the feed and cut so the printer is left in normal mode for
        // the next job.
        Mode(false, false, false);
        buf.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00 });    // отступ + отрез
        return buf.ToArray();
    }

    public static string Pad(string left, string right, int width)
    {
        // Example at width 20: "Milk" and "12.50" get 11 spaces between them. The 22-character
        // "Very long product name" with "99.00" is cut to 14 characters, leaving 1 space. If the
        // right part alone is 20 characters or longer, the left part becomes empty and the result
        // exceeds the width.
        if (left.Length + right.Length + 1 > width) left = left[..Math.Max(0, width - right.Length - 1)];
        return left + new string(' ', Math.Max(1, width - left.Length - right.Length)) + right;
    }
}

/// <summary>Печать на термопринтер 80 мм по ESC/POS: RAW-порт 9100 (IP) или COM/USB-виртуальный порт принтера.</summary>
public sealed class EscPosReceiptPrinter : IReceiptPrinter
{
    private readonly string _target; // "tcp:192.168.1.50:9100" или устройство (COMn, /dev/usb/lp0)
    public EscPosReceiptPrinter(string target) => _target = target;
    public string Name => "ESC/POS (" + _target + ")";

    public async Task PrintAsync(ReceiptDoc doc, CancellationToken ct = default)
    {
        var bytes = EscPos.Build(doc);
        if (_target.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        {
            // Expects "tcp:host:port". A missing port throws an index error, and a port that is
            // not a number throws from int.Parse.
            var hp = _target[4..].Split(':');
            using var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync(hp[0], int.Parse(hp[1]), ct);
            await tcp.GetStream().WriteAsync(bytes, ct);
        }
        else
        {
            // FileMode.Open requires the device or file to exist already; it is never created
            // here.
            await using var fs = new FileStream(_target, FileMode.Open, FileAccess.Write);
            await fs.WriteAsync(bytes, ct);
        }
    }
}

/// <summary>Печать на «обычный» принтер — запасной путь, тоже через IReceiptPrinter. Сохраняет чек текстовым файлом в папку данных.</summary>
public sealed class PdfReceiptPrinter : IReceiptPrinter
{
    public string Name => "Текст/PDF (запасной)";

    public async Task PrintAsync(ReceiptDoc doc, CancellationToken ct = default)
    {
        // «На обычный принтер» печатается текстовое представление чека в файл — его отправит на печать любой принтер/ПО.
        var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.Create), "food-market-pos", "receipts");
        System.IO.Directory.CreateDirectory(dir);
        // The local time with milliseconds keeps file names distinct for receipts printed in the
        // same second.
        var path = System.IO.Path.Combine(dir, $"receipt-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(doc.Title)) sb.AppendLine(Center(doc.Title, doc.WidthChars));
        foreach (var l in doc.Lines)
            sb.AppendLine(l.Right is null ? (l.Center ? Center(l.Left, doc.WidthChars) : l.Left)
                                           : EscPos.Pad(l.Left, l.Right, doc.WidthChars));
        await System.IO.File.WriteAllTextAsync(path, sb.ToString(), ct);
    }

    /// <summary>
    /// Pads only on the left: "Total" at width 48 gets (48-5)/2 = 21 leading spaces. Text at or
    /// above the width is returned unchanged.
    /// </summary>
    private static string Center(string s, int w) => s.Length >= w ? s : new string(' ', (w - s.Length) / 2) + s;
}

/// <summary>Весы с ручным вводом веса.</summary>
public sealed class ManualScale : IScale
{
    /// <summary>
    /// Returns whatever value was last assigned, which is 0 until something sets it.
    /// </summary>
    public decimal LastValue { get; set; }
    public string Name => "Ручной ввод веса";
    public Task<decimal> ReadWeightKgAsync(CancellationToken ct = default) => Task.FromResult(LastValue);
}

/// <summary>Весы по COM-порту с выбранным протоколом.</summary>
public sealed class ComScale : IScale
{
    private readonly string _port;
    private readonly int _baud;
    private readonly Core.Hardware.ScaleProto _proto;
    public ComScale(string port, int baud, Core.Hardware.ScaleProto proto) { _port = port; _baud = baud; _proto = proto; }
    public string Name => $"Весы {_proto} ({_port}, {_baud})";
    public string Port => _port;
    public int Baud => _baud;
    public Core.Hardware.ScaleProto Protocol => _proto;
    public Task<decimal> ReadWeightKgAsync(CancellationToken ct = default)
        => Task.Run(() => Core.Hardware.SerialScaleReader.ReadWeightKg(_port, _baud, _proto, null), ct);
}
