using rennevex.Pos.Core;

namespace rennevex.Pos.Core.Hardware;

/// <summary>
/// Reads a weight from a serial scale: MassaK through its binary frame protocol, CAS through an ASCII line.
/// If the scale gives no usable answer, ReadWeightKg raises IOException with the diagnostic text.
/// </summary>
public static class SerialScaleReader
{
    // (frame?, rawHex, detail?) — frame == null means no weight was read; detail says why.
    public static (MassaK.Reading? Frame, string RawHex, string? Detail) ReadDetailed(
        ISerialTransport t, ScaleProto proto, int ackTimeoutMs = 400, int frameTimeoutMs = 700, int handshakeAttempts = 2)
    {
        // Each branch returns (frame, rawHex, detail); only a non-null frame carries a weight, and
        // detail stays null on success.
        switch (proto)
        {
            case ScaleProto.MassaKFrame: return MassaK.ReadWeight(t, ackTimeoutMs, frameTimeoutMs, handshakeAttempts);
            case ScaleProto.Cas:
            case ScaleProto.CasC:
            {
                // Stale bytes from an earlier read would otherwise be taken as the start of this
                // line.
                t.DiscardBuffers();
                // ScaleProto.Cas is polled with one 'W' byte (0x57); the weight comes back as an ASCII line.
                if (proto == ScaleProto.Cas) t.Write(new byte[] { 0x57 }, 0, 1); // 'W'
                // One second covers the whole line; each single byte wait is capped at 300 ms
                // inside ReadAsciiLine.
                var line = ReadAsciiLine(t, 1000);
                if (string.IsNullOrWhiteSpace(line))
                    return (null, "", "нет строки от весов (ASCII)");
                // Parsing goes through the MassaK parser, so both protocols accept the same weight
                // text and report the unit it finds.
                var parsed = MassaK.ParseWeight(line, out string? unit);
                if (!parsed.HasValue)
                    return (null, MassaK.ToHex(System.Text.Encoding.ASCII.GetBytes(line)), $"не распознан вес в «{line}»");
                // ASCII readings have no frame flag, so '\0' fills that slot; the line itself is
                // kept as hex for diagnostics.
                return (new MassaK.Reading(parsed.Value, '\0', unit, null,
                    MassaK.ToHex(System.Text.Encoding.ASCII.GetBytes(line))), "", null);
            }
            default: return (null, "", "неизвестный протокол");
        }
    }

    /// <summary>
    /// Reads an ASCII line: for up to totalTimeoutMs ms, stops at CR/LF
    /// or after 64 chars. Leading CR/LF bytes are skipped.
    /// </summary>
    private static string ReadAsciiLine(ISerialTransport t, int totalTimeoutMs)
    {
        var sb = new System.Text.StringBuilder();
        long deadline = Environment.TickCount64 + totalTimeoutMs;
        while (sb.Length < 64)
        {
            // Recomputed on every byte, so a slow trickle of bytes still stops at the overall
            // deadline.
            int left = (int)(deadline - Environment.TickCount64);
            if (left <= 0) break;
            int b = t.ReadByte(Math.Min(left, 300));
            // A negative value is the transport's timeout signal, so the line is cut short and
            // returned as read so far.
            if (b < 0) break;
            if (b == '\r' || b == '\n')
            {
                if (sb.Length > 0) break;   // end of the line
                continue;                     // skip leading CRLF
            }
            // Bytes are widened straight to chars, which matches ASCII only; bytes above 0x7F come
            // out as Latin-1 characters.
            sb.Append((char)b);
        }
        return sb.ToString();
    }

    /// <summary>Opens the port once and reads kg through the chosen protocol.</summary>
    public static decimal ReadWeightKg(string port, int baud, ScaleProto proto,
        Func<string, int, ISerialTransport>? transportFactory = null)
    {
        var make = transportFactory ?? ((p, b) => new SystemSerialTransport(p, b));
        using var t = make(port, baud);
        t.Open();
        var (frame, _, detail) = ReadDetailed(t, proto);
        // A null detail has no reason text, so a generic message is used instead.
        if (frame is null) throw new IOException(detail ?? "весы не ответили");
        return frame.Value.Kg;
    }

    /// <summary>
    /// Reads two frames <paramref name="gapMs"/> ms apart on one open port. Stable is true when both frames
    /// gave the same weight. Kg is the second reading when there is one, otherwise the first.
    /// Throws IOException when the first reading fails.
    /// </summary>
    public static (decimal Kg, bool Stable) ReadStable(string port, int baud, ScaleProto proto,
        Func<string, int, ISerialTransport>? transportFactory = null, int gapMs = 180)
    {
        var make = transportFactory ?? ((p, b) => new SystemSerialTransport(p, b));
        using var t = make(port, baud);
        t.Open();
        var (first, _, detail) = ReadDetailed(t, proto);
        if (first is null) throw new IOException(detail ?? "весы не ответили");
        // Both reads share the open port, so the pause is the only thing separating the two
        // samples.
        System.Threading.Thread.Sleep(gapMs);
        var (second, _, _) = ReadDetailed(t, proto);
        // A failed second read counts as unstable rather than throwing, because the first weight
        // is already known.
        bool stable = second.HasValue && second.Value.Kg == first.Value.Kg;
        return (second.HasValue ? second.Value.Kg : first.Value.Kg, stable);
    }
}
