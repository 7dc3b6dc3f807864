/*
 * Tests the scale layer with no hardware attached. It covers MassaK frame and weight-text parsing,
 * the exchange SerialScaleReader runs for each protocol, and autodiscovery across several ports.
 * Ports come from factories that are passed in place of the real serial transports. Each FakePort
 * decides what it answers, whether opening it fails, and how long it blocks.
 */
using System.Text;
using rennevex.Pos.Core.Hardware;
using Xunit;
using Kind = rennevex.Pos.Core.Hardware.HardwareProbe.PortKind;

namespace rennevex.Pos.Tests;

public class ScaleTests
{
    [Theory]
    [InlineData("\u0001\u0002S 0.045kg\u0003\u0004", 0.045, null)]
    [InlineData("??\u0001\u0002452 g\u0003", 0.452, null)]                      // мусор до SOH, граммы
    [InlineData("\u0001\u0002 1.500\u0003Z", 1.5, "после ETX не EOT")]          // предупреждение, вес есть
    [InlineData("0.045", null, "нет SOH")]
    [InlineData("\u0001 0.045", null, "нет STX")]
    [InlineData("\u0001\u00020.045", null, "нет ETX")]
    [InlineData("\u0001\u0002\u0003\u0004", null, "пустой payload")]
    [InlineData("\u0001\u0002S ---\u0003\u0004", null, "не распознан вес")]
    public void ParseFrame(string frame, double? kg, string? error)
    {
        // Latin1 maps each char below 256 to one byte, so the control characters in the test
        // strings arrive as the exact bytes.
        var r = MassaK.ParseFrame(Encoding.Latin1.GetBytes(frame), out var err);

        // The expected weight arrives as double? because attribute data cannot hold decimal, and
        // null means no weight was parsed.
        Assert.Equal((decimal?)kg, r?.Kg);
        // The expected error is only a prefix, so the message may carry details after it.
        if (error is null) Assert.Null(err); else Assert.StartsWith(error, err);
    }

    [Theory]
    [InlineData("1,5 кг", 1.5, "kg")]   // «г» в «кг» — не граммы, запятая — точка
    [InlineData("-0.450", -0.45, "kg")]
    [InlineData("вес", null, "kg")]
    public void ParseWeight(string text, double? kg, string unit)
    {
        Assert.Equal((decimal?)kg, MassaK.ParseWeight(text, out var u));
        // The unit comes back as "kg" even when no number is parsed.
        Assert.Equal(unit, u);
    }

    [Theory]
    [InlineData(ScaleProto.MassaKFrame, "05 11")]   // ENQ, DC1
    [InlineData(ScaleProto.Cas, "57")]              // опрос 'W'
    [InlineData(ScaleProto.CasC, "")]               // непрерывная строка без опроса
    public void ReadDetailed_SpeaksEachProtocol(ScaleProto proto, string written)
    {
        // The MassaK fake answers in frames, the Cas fake replies only to a 'W' poll, and the CasC
        // fake streams its line unprompted.
        var port = proto switch
        {
            ScaleProto.MassaKFrame => FakePort.MassaK("S 1.250kg"),
            ScaleProto.Cas => new FakePort(b => b == 'W' ? Encoding.ASCII.GetBytes("  1.250 kg\r\n") : null),
            _ => new FakePort(stream: "\r\n  1.250 kg"),
        };

        var (frame, _, detail) = SerialScaleReader.ReadDetailed(port, proto);

        Assert.Null(detail);
        Assert.Equal(1.25m, frame!.Value.Kg);
        // The hex of what the reader wrote shows each protocol's request; an empty string means
        // the CasC reader wrote nothing.
        Assert.Equal(written, MassaK.ToHex(port.Written.ToArray()));
    }

    [Fact]
    public void ReadWeightKg_SilentScaleThrowsWithReason()
    {
        var port = new FakePort();

        // The factory returns a port that never answers, so the reader gets no ACK.
        var ex = Assert.Throws<IOException>(() => SerialScaleReader.ReadWeightKg("COM9", 9600, ScaleProto.MassaKFrame, (_, _) => port));

        Assert.Equal("весы не ответили ACK на ENQ", ex.Message);
        // The port is disposed even though the read throws.
        Assert.True(port.Disposed);
    }

    [Fact]
    public async Task Discover_ReportsBusy_SkipsNegative_StopsBeforeBluetooth_HungPortNotReopened()
    {
        HardwareProbe.PortDesc[] ports = [new("COM7", Kind.Bluetooth, null), new("COM3", Kind.UsbSerial, null), new("COM5", Kind.Unknown, "Dev")];
        // COM3 fails to open as busy, COM5 gives a negative weight at 57600 and 0.452 at 9600, and
        // any other port and speed gives a silent port.
        ISerialTransport Make(string port, int baud) => (port, baud) switch
        {
            ("COM3", _) => new FakePort(openError: new UnauthorizedAccessException()),
            ("COM5", 57600) => FakePort.MassaK("-0.100"),
            ("COM5", 9600) => FakePort.MassaK("0.452"),
            _ => new FakePort(),
        };

        var r = await ScaleAutodiscovery.DiscoverAsync(null, Make, ports);

        Assert.Equal(("COM5", 9600, ScaleProto.MassaKFrame, 0.452m), (r.Device!.Port, r.Device.Baud, r.Device.Proto, r.Device.SampleKg));
        Assert.Equal(["COM3"], r.BusyPorts);
        // The scanned ports are sorted first, so the check does not depend on the order of the
        // scan; COM7, the Bluetooth port, is not among them.
        Assert.Equal(["COM3", "COM5"], r.ScannedPorts.Order());

        // Порт завис дольше таймаута: поиск ушёл дальше, на другой скорости порт больше не открывают.
        using var hang = new ManualResetEventSlim();
        var bauds = new System.Collections.Concurrent.ConcurrentBag<int>();
        // Only the 57600 open blocks, for up to 2 s, far past the 100 ms per-port limit given
        // below.
        ISerialTransport Slow(string port, int baud) { bauds.Add(baud); if (baud == 57600) hang.Wait(2000); return new FakePort(); }
        Assert.Null((await ScaleAutodiscovery.DiscoverAsync(null, Slow, [new("COM4", Kind.UsbSerial, null)], perPortMs: 100)).Device);
        hang.Set();
        // SpinUntil returns false only if 9600 never appears within 500 ms after the hang is
        // released.
        Assert.False(SpinWait.SpinUntil(() => bauds.Contains(9600), 500));
    }
}
