// STAND-IN: заглушка чекового принтера ESC/POS для проверок без устройства, не настоящий принтер.
// Слушает RAW-порт на 127.0.0.1, каждое задание сохраняет .bin-файлом и печатает в консоль
// текст чека (CP866), выбросив команды ESC/POS: ESC @, ESC t n, ESC a n, ESC E n, GS ! n, GS V m [n].
// Запуск: dotnet run --project stubs/printer -- [--port 9100] [--out DIR]
using System.Net;
using System.Net.Sockets;
using System.Text;

var port = int.Parse(Arg("--port") ?? "9100");
var outDir = Arg("--out") ?? Path.Combine(Path.GetTempPath(), "printer-jobs");
Directory.CreateDirectory(outDir);
var cp866 = CodePagesEncodingProvider.Instance.GetEncoding(866)!;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"[printer] заглушка принтера слушает 127.0.0.1:{port}, задания → {outDir}");

var jobNo = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var n = Interlocked.Increment(ref jobNo);
    _ = Task.Run(async () =>
    {
        using (client)
        {
            // Задание — всё, что пришло до закрытия соединения.
            var ms = new MemoryStream();
            await client.GetStream().CopyToAsync(ms);
            var bytes = ms.ToArray();
            var file = Path.Combine(outDir, $"job-{n:0000}-{DateTime.Now:yyyyMMdd-HHmmss}.bin");
            await File.WriteAllBytesAsync(file, bytes);
            var text = string.Join(Environment.NewLine, Lines(bytes).Select(l => "  | " + l));
            Console.WriteLine($"[printer] задание {n}: {bytes.Length} байт → {file}{Environment.NewLine}{text}");
        }
    });
}

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

// Текстовые строки чека без управляющих последовательностей; отрез показывается строкой «[отрез]».
IEnumerable<string> Lines(byte[] b)
{
    var line = new List<byte>();
    for (var i = 0; i < b.Length; i++)
    {
        if (b[i] == 0x1B && i + 1 < b.Length)
            i += b[i + 1] == (byte)'@' ? 1 : 2;                        // ESC @ | ESC t/a/E n
        else if (b[i] == 0x1D && i + 1 < b.Length && b[i + 1] == (byte)'!')
            i += 2;                                                    // GS ! n
        else if (b[i] == 0x1D && i + 2 < b.Length && b[i + 1] == (byte)'V')
        {
            i += b[i + 2] is 65 or 66 ? 3 : 2;                         // GS V m [n]
            if (line.Count > 0) { yield return cp866.GetString(line.ToArray()); line.Clear(); }
            yield return "[отрез]";
        }
        else if (b[i] == 0x0A) { yield return cp866.GetString(line.ToArray()); line.Clear(); }
        else if (b[i] != 0x0D) line.Add(b[i]);
    }
    if (line.Count > 0) yield return cp866.GetString(line.ToArray());
}
