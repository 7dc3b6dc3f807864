/*
 * Adapts a System.IO.Ports serial port to ISerialTransport: reads go one byte at a time with a
 * per-call timeout, a timeout becomes -1 instead of an exception, and Dispose closes before
 * disposing.
 */
using System.IO.Ports;

namespace rennevex.Pos.Core.Hardware;

/// <summary>Real port via System.IO.Ports, 8N1 with DTR and RTS enabled.</summary>
public sealed class SystemSerialTransport : ISerialTransport, IDisposable
{
    private readonly SerialPort _sp;

    public SystemSerialTransport(string port, int baud)
    {
        _sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 500, WriteTimeout = 500, DtrEnable = true, RtsEnable = true,
        };
    }

    public void Open() => _sp.Open();
    public void DiscardBuffers()
    {
        try { _sp.DiscardInBuffer(); _sp.DiscardOutBuffer(); }
        catch { }
    }
    public void Write(byte[] data, int offset, int count) => _sp.Write(data, offset, count);

    public int ReadByte(int timeoutMs)
    {
        // Each read sets its own timeout, so callers such as ReadAsciiLine can shrink the wait as
        // their deadline nears.
        _sp.ReadTimeout = timeoutMs;
        try { return _sp.ReadByte(); }
        catch (TimeoutException) { return -1; }
    }

    public void Dispose()
    {
        // Close errors are swallowed so _sp.Dispose still runs.
        try { if (_sp.IsOpen) _sp.Close(); } catch { }
        _sp.Dispose();
    }
}
