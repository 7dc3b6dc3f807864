/*
 * Starts the stub back office as a child dotnet process on a free loopback port and waits until it
 * answers. On dispose it kills the whole process tree. xUnit builds one instance per test class
 * through IClassFixture. Till builds an in-memory till logged in to that server, with its catalog
 * already pulled. TestPrinter records printed receipts, and Ui.Until pumps the Avalonia dispatcher
 * for tests that wait on UI-thread work.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Threading;
using rennevex.Pos.Core.Auth;
using rennevex.Pos.Core.Data;
using rennevex.Pos.Hardware;
using rennevex.Pos.Services;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Tests;

/// <summary>Заглушка бэк-офиса (stubs/backoffice) отдельным процессом на свободном порту loopback — своя на каждый класс тестов.</summary>
public class Server : IDisposable
{
    /// <summary>
    /// These are the retail point ids the tests expect the stub to serve.
    /// </summary>
    public static readonly Guid Point1 = Guid.Parse("11111111-0000-0000-0000-000000000001"), Point2 = Guid.Parse("11111111-0000-0000-0000-000000000002");

    readonly Process _proc;
    public string Url { get; }

    public Server() : this([]) { }

    protected Server(string[] settings)
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped so that the
        // child process can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();

        // tests/bin/Debug/net10.0 → stubs/backoffice/bin/Debug/net10.0
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "food-market.sln"))) root = root.Parent!;
        // Using the same relative output path means the stub has to be built with the same
        // configuration and target framework as the tests.
        var dll = Path.Combine(root.FullName, "stubs", "backoffice",
            Path.GetRelativePath(Path.Combine(root.FullName, "tests"), AppContext.BaseDirectory), "backoffice.dll");
        // DOTNET_HOST_PATH, when set, names the dotnet host; otherwise dotnet is looked up on
        // PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)!,
        };
        foreach (var a in (string[])[dll, "--urls", Url, .. settings]) psi.ArgumentList.Add(a);
        _proc = Process.Start(psi)!;
        // The output is read and discarded, so the child never blocks on a full redirected pipe.
        _proc.OutputDataReceived += (_, _) => { };
        _proc.ErrorDataReceived += (_, _) => { };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();

        using var http = new HttpClient();
        // Polls every 100 ms, and any HTTP response ends the wait. The filter lets the exception
        // escape once 30 s have passed or the process has exited, so the constructor then fails.
        for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try { http.GetAsync(Url + PosContract.Version).GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) when (sw.Elapsed < TimeSpan.FromSeconds(30) && !_proc.HasExited) { }
        }
    }

    /// <summary>Касса, вошедшая кассиром на точке (как LoginViewModel: токены → ConfigureApi), с каталогом сервера.</summary>
    public async Task<AppServices> Till(string login = "kassir1", string password = "kassa1", Guid? point = null)
    {
        // Each till gets its own in-memory store, so tills do not share local data.
        var svc = new AppServices(PosStore.InMemory()) { Printer = new TestPrinter() };
        var t = await svc.Auth.LoginAsync(Url, login, password);
        // The retail point defaults to Point1.
        svc.ConfigureApi(new PosSession { ServerUrl = Url, AccessToken = t.AccessToken, RefreshToken = t.RefreshToken, RetailPointId = point ?? Point1 });
        await svc.Sync!.PullCatalogAsync();
        return svc;
    }

    public void Dispose()
    {
        // Killing the whole tree also stops any process the stub started.
        _proc.Kill(entireProcessTree: true);
        _proc.WaitForExit();
        _proc.Dispose();
    }
}

/// <summary>Принтер в тесте: запоминает чеки; <c>OnPrint</c> — что сделать в момент печати.</summary>
sealed class TestPrinter : IReceiptPrinter
{
    public List<ReceiptDoc> Docs { get; } = new();
    public Action<ReceiptDoc>? OnPrint { get; set; }
    public string Name => "test";
    public Task PrintAsync(ReceiptDoc doc, CancellationToken ct = default)
    {
        // OnPrint runs before the receipt is added, so a callback sees Docs without the current
        // receipt.
        OnPrint?.Invoke(doc);
        Docs.Add(doc);
        return Task.CompletedTask;
    }
}

static class Ui
{
    /// <summary>Прокручивает очередь диспетчера Avalonia (без платформы она выполняется в потоке теста), пока условие не выполнится.</summary>
    public static void Until(Func<bool> done)
    {
        // The condition is checked before each round; each round runs the queued jobs and sleeps
        // 10 ms, and after 10 s a TimeoutException is thrown.
        for (var sw = Stopwatch.StartNew(); !done(); Thread.Sleep(10))
        {
            if (sw.Elapsed > TimeSpan.FromSeconds(10)) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
        }
    }
}
