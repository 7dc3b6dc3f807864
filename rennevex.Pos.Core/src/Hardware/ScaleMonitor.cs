namespace rennevex.Pos.Core.Hardware;

/// <summary>
/// Weight from the scale with fallback to manual entry, and the scale's connection status.
/// </summary>
public sealed class ScaleMonitor
{
    public ScaleMonitor(Action<string>? log = null) { _log = log; }

    private Func<CancellationToken, Task<decimal>>? _reader;
    private readonly Action<string>? _log;
    public bool HasReader => _reader != null;
    /// <summary>True when the last read of the scale succeeded.</summary>
    public bool IsConnected { get; private set; }
    private bool _lostLogged;

    /// <summary>Status text for the source and the result of the last read.</summary>
    public string StatusText => _reader == null ? "Весы не подключены" : (IsConnected ? "Весы на связи" : "Весы не отвечают");

    /// <summary>Assigns the weight source (null — manual entry only). The name goes into the log entry.</summary>
    public void SetReader(Func<CancellationToken, Task<decimal>>? reader, string? name = null)
    {
        _reader = reader;
        // A new source starts with no reported loss, so its first failure is always logged.
        _lostLogged = false;
        IsConnected = false;
        _log?.Invoke(reader == null ? "Весы: источник снят (ручной ввод веса)" : "Весы: источник назначен" + (name is null ? "" : " — " + name));
    }

    /// <summary>Weight in kg (negative readings give 0) if a source is set and it answers; otherwise null,
    /// so the caller falls back to manual entry. Loss and recovery of the connection are logged once each.</summary>
    public async Task<decimal?> TryReadWeightAsync(CancellationToken ct = default)
    {
        // Copied locally so that a SetReader call during the await does not switch the reader in
        // the middle of a read.
        var reader = _reader;
        if (reader == null) return null;
        try
        {
            var v = await reader(ct).ConfigureAwait(false);
            // Recovery is logged only after a logged loss, so the first success on a new source
            // stays silent.
            if (!IsConnected) { IsConnected = true; if (_lostLogged) _log?.Invoke("Весы: связь восстановлена"); _lostLogged = false; }
            // A negative reading, such as tare below zero, is clamped to 0 so it is never passed
            // on as a weight.
            return v < 0 ? 0 : v;
        }
        catch (Exception e)
        {
            IsConnected = false;
            // Repeated failures are logged once until a read succeeds again.
            if (!_lostLogged) { _lostLogged = true; _log?.Invoke("Весы: нет связи — перехожу на ручной ввод веса (" + e.GetType().Name + ")"); }
            return null;
        }
    }
}
