/*
 * Queries a Massa-K scale over a serial transport and turns its reply into a weight reading.
 * ReadWeight drives the exchange: Handshake sends ENQ until it gets ACK, then DC1 is written,
 * ReadFrame collects bytes, and ParseFrame checks the SOH/STX…ETX framing and passes the payload
 * text to ParseWeight and ExtractNumber. Failures come back as error text rather than exceptions.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace rennevex.Pos.Core.Hardware;

// =====================================================================================
//  ВЕСЫ MASSA‑K — бинарный обмен по последовательному порту
//
//    → 05                — ENQ : запрос («есть связь?»)
//    ← 06                — ACK : весы готовы
//    → 11                — DC1 : команда «дай вес»
//    ← 01 02 <…ASCII> 03 04
//                           SOH  STX  полезная нагрузка  ETX EOT
//
//  Полезная нагрузка — ASCII‑строка веса, последний её байт сохраняется как контрольный.
// =====================================================================================

public static class MassaK
{
    public const byte ENQ = 0x05, ACK = 0x06, DC1 = 0x11;
    public const byte SOH = 0x01, STX = 0x02, ETX = 0x03, EOT = 0x04;

    // Сырые байты для диагностики: «01 02 30 03 04»
    public static string ToHex(ReadOnlySpan<byte> raw) => BitConverter.ToString(raw.ToArray()).Replace('-', ' ');

    /// <summary>
    /// Kg is rounded to three decimals. Flag is the payload's first character unless that is a
    /// digit, sign or space, in which case it is '\0'. Control is the last payload byte. RawHex
    /// covers the whole received buffer, not just the payload.
    /// </summary>
    public readonly record struct Reading(decimal Kg, char Flag, string Unit, byte? Control, string RawHex);

    // ---------- разбор исходного кадра (байты, как пришли) ----------
    public static Reading? ParseFrame(ReadOnlySpan<byte> raw, out string? error)
    {
        error = null;
        string hex = ToHex(raw);

        // Bytes before the first SOH are ignored as noise, but STX must come right after it.
        int soh = raw.IndexOf(SOH);
        if (soh < 0) { error = "нет SOH (0x01) — не кадр весов"; return null; }
        if (soh + 1 >= raw.Length || raw[soh + 1] != STX) { error = "нет STX (0x02) за SOH"; return null; }

        int bodyStart = soh + 2;
        int etx = -1;
        for (int i = bodyStart; i < raw.Length; i++) if (raw[i] == ETX) { etx = i; break; }
        if (etx < 0) { error = "нет ETX (0x03) — кадр обрезан"; return null; }
        // This is only a warning: parsing continues, so a Reading can be returned together with a
        // non-null error. If ETX is the last byte, nothing is checked.
        if (etx + 1 < raw.Length && raw[etx + 1] != EOT) error = "после ETX не EOT (0x04) — проверьте кадр";

        var payload = raw.Slice(bodyStart, etx - bodyStart);
        if (payload.Length == 0) { error = "пустой payload между STX и ETX"; return null; }

        // This byte is also part of the text parsed below; for "S 0.045kg" it is 'g'.
        byte? control = payload[^1];                       // последний байт — контрольная сумма/флаг
        string text = Encoding.ASCII.GetString(payload);

        decimal? kg = ParseWeight(text, out string unit);
        if (kg is null) { error = (error is null ? "" : error + "; ") + "не распознан вес в «" + text + "»"; return null; }

        char flag = text.Length > 0 && !char.IsDigit(text[0]) && text[0] != '-' && text[0] != '+' && text[0] != ' '
            ? text[0] : '\0';
        return new Reading(kg.Value, flag, unit, control, hex);
    }

    // «123.45» / «S 0.045kg» / «0000123.4500» / «=0.452 kg» → (kg, unit)
    public static decimal? ParseWeight(string? text, out string unit)
    {
        unit = "kg";
        if (string.IsNullOrEmpty(text)) return null;
        // Grams apply only when neither "kg" nor "кг" appears but 'g' or 'г' does, e.g. "452 g"
        // gives 0.452 with unit "g". The "kg" test ignores case, while the 'g' test does not.
        bool inGrams = (text.Contains("kg", StringComparison.OrdinalIgnoreCase) || text.Contains("кг")) == false
                       && (text.Contains('g') || text.Contains('г'));
        decimal? raw = ExtractNumber(text);
        if (raw is null) return null;
        if (inGrams) { unit = "g"; return Math.Round(raw.Value / 1000m, 3); }
        unit = "kg";
        return Math.Round(raw.Value, 3);
    }

    static decimal? ExtractNumber(string s)
    {
        var sb = new StringBuilder();
        bool digits = false;
        foreach (char c in s)
        {
            // Keeps digits, dots and commas (a comma becomes a dot), plus a sign only before the
            // first digit. The first other character after a digit ends the scan, so "=0.452 kg"
            // yields "0.452".
            if (char.IsDigit(c) || c == '.' || c == ',' || (!digits && (c == '+' || c == '-')))
            { sb.Append(c == ',' ? '.' : c); if (char.IsDigit(c)) digits = true; }
            else if (digits) break;
        }
        // If no digits were found, or there are several dots, TryParse fails and the result is
        // null.
        return decimal.TryParse(sb.ToString().Trim('+'), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    // ---------- диалог с весами ----------

    // Рукопожатие ENQ→ACK (несколько попыток, потому что весы отвечают не всегда)
    public static bool Handshake(ISerialTransport t, int ackTimeoutMs = 400, int attempts = 2)
    {
        for (int i = 0; i < attempts; i++)
        {
            // Clears stale input so that an earlier ACK is not mistaken for the reply to this ENQ.
            t.DiscardBuffers();
            t.Write(new[] { ENQ }, 0, 1);
            if (t.ReadByte(ackTimeoutMs) == ACK) return true;
        }
        return false;
    }

    // Считать один кадр до EOT (или по таймауту), вернуть сырые байты
    public static byte[] ReadFrame(ISerialTransport t, int totalTimeoutMs = 700, int maxBytes = 64)
    {
        var buf = new List<byte>(32);
        long deadline = Environment.TickCount64 + totalTimeoutMs;
        while (buf.Count < maxBytes)
        {
            // Each read waits at most 300 ms and never past the overall deadline. A negative
            // result from ReadByte ends the frame early.
            int left = (int)(deadline - Environment.TickCount64);
            if (left <= 0) break;
            int b = t.ReadByte(Math.Min(left, 300));
            if (b < 0) break;
            buf.Add((byte)b);
            if (b == EOT) break;
        }
        return buf.ToArray();
    }

    // Полный цикл «запросил вес»: ENQ → ACK → DC1 → кадр. Возвращает (Reading | null, hex сырья, ошибка).
    public static (Reading? Reading, string RawHex, string? Error) ReadWeight(
        ISerialTransport t, int ackTimeoutMs = 400, int frameTimeoutMs = 700, int handshakeAttempts = 2)
    {
        if (!Handshake(t, ackTimeoutMs, handshakeAttempts))
            return (null, "", "весы не ответили ACK на ENQ");
        t.Write(new[] { DC1 }, 0, 1);
        var raw = ReadFrame(t, frameTimeoutMs);
        // When the frame is not empty, ParseFrame's error may be just a warning that comes
        // alongside a valid reading.
        if (raw.Length == 0) return (null, "", "нет ответа на DC1 (пустой кадр)");
        var r = ParseFrame(raw, out string? err);
        return (r, ToHex(raw), err);
    }
}
