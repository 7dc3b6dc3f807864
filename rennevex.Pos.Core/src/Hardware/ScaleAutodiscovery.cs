using System.Collections.Concurrent;

namespace rennevex.Pos.Core.Hardware;

/// <summary>
/// Finds the scale without configuration: probes the classified ports (USB-serial first, then unknown,
/// then Bluetooth) in parallel with the MassaK handshake at each speed in turn. A port held by another
/// program is reported by name. The default budget is 15 s.
/// </summary>
public static class ScaleAutodiscovery
{
    /// <summary>Protocol and speed attempts per port, in order.</summary>
    private static readonly (ScaleProto Proto, int Baud)[] Attempts =
    {
        (ScaleProto.MassaKFrame, 57600),
        (ScaleProto.MassaKFrame, 9600),
    };

    public sealed record Found(string Port, int Baud, ScaleProto Proto, decimal SampleKg, string RawHex);
    public sealed record Result(Found? Device, IReadOnlyList<string> BusyPorts, IReadOnlyList<string> ScannedPorts);

    /// <summary>Lists the classified ports without opening them.</summary>
    public static List<HardwareProbe.PortDesc> ListPorts() => HardwareProbe.ClassifyPorts();

    /// <summary>
    /// Unknown ports show their own description, if they have one, so the log can tell them apart.
    /// </summary>
    private static string DescSuffix(HardwareProbe.PortDesc pc) => pc.Kind switch
    {
        HardwareProbe.PortKind.UsbSerial => " (USB-serial)",
        HardwareProbe.PortKind.Bluetooth => " (Bluetooth)",
        _ => pc.Description is { } d ? $" ({d})" : ""
    };

    /// <summary>Synchronous wrapper over <see cref="DiscoverAsync"/>.</summary>
    public static Result Discover(Action<string>? log = null, Func<string, int, ISerialTransport>? transportFactory = null,
        int budgetMs = 15000, CancellationToken ct = default)
    {
        // Blocks the calling thread for up to the whole budget; avoid calling it on a UI thread.
        return DiscoverAsync(log, transportFactory, budgetMs: budgetMs, ct: ct).GetAwaiter().GetResult();
    }

    /// <summary>Probes one port with a per-port timeout. On timeout the port is disposed to break
    /// a blocking read, and the port is skipped.</summary>
    private static async Task<Found?> ProbePortAsync(HardwareProbe.PortDesc pc,
        Func<string, int, ISerialTransport> make, int perPortMs, Action<string>? log,
        ConcurrentBag<string> busy, CancellationToken ct)
    {
        var holder = new Holder();
        var work = Task.Run(() => ProbePortSync(pc, make, holder, log, busy), ct);
        // The delay shares the budget token, so cancelling the budget also ends the wait early.
        var winner = await Task.WhenAny(work, Task.Delay(perPortMs, ct)).ConfigureAwait(false);
        if (winner != work)
        {
            // Disposing is idempotent — fine, if work completes in the next ms.
            holder.KillQuietly();
            log?.Invoke($"{pc.Port}{DescSuffix(pc)}: таймаут (> {perPortMs} мс) — пропущен");
            return null;
        }
        // Exceptions from the worker count as no answer for this port.
        try { return await work.ConfigureAwait(false); }
        catch { return null; }
    }

    private static Found? ProbePortSync(HardwareProbe.PortDesc pc, Func<string, int, ISerialTransport> make,
        Holder holder, Action<string>? log, ConcurrentBag<string> busy)
    {
        foreach (var (proto, baud) in Attempts)
        {
            // After the per-port timeout the port is given up: no reopening at the next speed.
            if (holder.Killed) return null;
            ISerialTransport? t = null;
            try
            {
                t = make(pc.Port, baud);
                // Published before Open so that a timeout can dispose a port that hangs while
                // opening.
                holder.Transport = t;
                t.Open();
                // The timeouts here are shorter and there is a single handshake, so every speed
                // fits within the per-port time limit.
                var (frame, rawHex, _) = SerialScaleReader.ReadDetailed(t, proto, 300, 500, 1);
                // A negative weight is not taken as a valid sample, so that port and speed are not
                // accepted.
                if (frame != null && frame.Value.Kg >= 0)
                {
                    log?.Invoke($"{pc.Port}{DescSuffix(pc)}: ENQ→ACK, вес {frame.Value.Kg:0.###} {frame.Value.Unit} ({proto} {baud})");
                    return new Found(pc.Port, baud, proto, frame.Value.Kg, rawHex);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Port BUSY by another program — remember for the message, try next port.
                busy.Add(pc.Port);
                log?.Invoke($"{pc.Port}{DescSuffix(pc)}: занят другой программой");
                // A port in use stays in use at every speed, so retrying would only add the same
                // entry again.
                return null;   // no point trying other speeds
            }
            catch { /* no answer / IOException — next attempt */ }
            finally { try { t?.Dispose(); } catch { /* port closed */ } holder.Transport = null; }
        }
        if (!holder.Killed) log?.Invoke($"{pc.Port}{DescSuffix(pc)}: нет ответа");
        return null;
    }

    /// <summary>Holds the port being probed, so a timeout can dispose it and break a blocking read.</summary>
    private sealed class Holder
    {
        public ISerialTransport? Transport;
        public volatile bool Killed;
        public void KillQuietly() { Killed = true; try { Transport?.Dispose(); } catch { } }
    }

    /// <summary>
    /// Probes the ports class by class (USB-serial, unknown, Bluetooth), in parallel within a class,
    /// until a scale answers or the budget runs out. The next class starts only when the previous one
    /// found nothing; Bluetooth ports can be skipped.
    /// </summary>
    public static async Task<Result> DiscoverAsync(Action<string>? log = null,
        Func<string, int, ISerialTransport>? transportFactory = null,
        IReadOnlyList<HardwareProbe.PortDesc>? portsOverride = null,
        int perPortMs = 1300, int maxParallel = 4, int budgetMs = 15000,
        bool skipBluetooth = false, CancellationToken ct = default)
    {
        var make = transportFactory ?? ((p, b) => new SystemSerialTransport(p, b));
        var ports = portsOverride ?? ListPorts();
        var busy = new ConcurrentBag<string>();
        var scanned = new ConcurrentBag<string>();

        // The linked source combines the caller's cancellation with the budget and with early stop
        // once a scale is found.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
        cts.CancelAfter(budgetMs);
        Found? found = null;
        var gate = new object();

        var tiers = new[] { HardwareProbe.PortKind.UsbSerial, HardwareProbe.PortKind.Unknown, HardwareProbe.PortKind.Bluetooth };
        foreach (var tier in tiers)
        {
            // Later tiers are probed only if every earlier tier found nothing and time remains.
            if (found != null || cts.IsCancellationRequested) break;
            var tierPorts = ports.Where(p => p.Kind == tier).ToList();
            if (tierPorts.Count == 0) continue;
            if (tier == HardwareProbe.PortKind.Bluetooth && skipBluetooth)
            {
                foreach (var pc in tierPorts) log?.Invoke($"{pc.Port}: пропущен Bluetooth-порт");
                continue;
            }
            // At least one slot, so a zero or negative maxParallel cannot deadlock the tier.
            using var sem = new SemaphoreSlim(Math.Max(1, maxParallel));
            var attempts = tierPorts.Select(async pc =>
            {
                await sem.WaitAsync(cts.Token).ConfigureAwait(false);
                try
                {
                    // Checked again after the wait, since a port queued behind the semaphore may
                    // wake after another port already found the scale.
                    if (found != null || cts.IsCancellationRequested) return;
                    scanned.Add(pc.Port);
                    var hit = await ProbePortAsync(pc, make, perPortMs, log, busy, cts.Token).ConfigureAwait(false);
                    if (hit != null)
                    {
                        // Only the first hit is kept; ports probed at the same time that also
                        // answer are dropped.
                        lock (gate) { if (found == null) found = hit; }
                        // Cancelling stops the queued waits in this tier as well, and the loop
                        // then exits before the next tier.
                        cts.Cancel();   // next tier does not start
                    }
                }
                catch (OperationCanceledException) { /* budget exhausted */ }
                finally { sem.Release(); }
            }).ToList();
            try { await Task.WhenAll(attempts).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* budget exhausted or scale found — tier stopped */ }
        }

        if (found != null)
            log?.Invoke($"Весы найдены: {found.Port}, {found.Baud}, {found.Proto} (вес {found.SampleKg:0.###} кг).");
        else
            log?.Invoke(busy.Any()
                ? "Весы не найдены; заняты порты: " + string.Join(", ", busy.Distinct()) + "."
                : "Весы не найдены ни на одном порту.");
        // Ports can be added more than once, so both lists are de-duplicated before they are
        // returned.
        return new Result(found, busy.Distinct().ToList(), scanned.Distinct().ToList());
        }
        finally { cts.Dispose(); }
    }
}
