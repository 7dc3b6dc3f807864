using System.Linq;
using System.Security.Cryptography;
using System.Text;
using rennevex.Pos.Core.Data;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Core.Sync;

/// <summary>
/// Оффлайн-синхронизация с сервером: вытягиваем каталог, выталкиваем чеки.
/// Идемпотентно: можно жать кнопку «синхронизировать» с любого состояния.
/// </summary>
public sealed class SyncService
{
    private readonly PosStore _store;
    private readonly IServerApi _api;
    // Полностью сериализуем отправку продаж: формируем батч → отправляем → помечаем Sent/Failed.
    // Защищает от параллельных вызовов в одной копии кассы.
    private readonly SemaphoreSlim _pushLock = new(1, 1);

    public SyncService(PosStore store, IServerApi api)
    {
        _store = store;
        _api = api;
    }

    /// <summary>Скачать каталог (новый/изменённый с last sync). Возвращает число товаров в локальной базе.</summary>
    public async Task<int> PullCatalogAsync(CancellationToken ct = default)
    {
        // The last sync mark is read before the request, so a pull that fails leaves it unchanged
        // and the next pull asks for the same changes again.
        var r = await _api.SyncAsync(_store.LastSync(), ct);
        _store.ApplySync(r);
        return _store.ProductCount();
    }

    /// <summary>
    /// Отправить несинхронизированные продажи. Ключ батча = стабильный хеш из id продаж:
    /// если связь порвалась до ответа, повтор точно такого же набора продаж вернёт «уже синхронизировано»,
    /// а не задвоит чек. Принято → пометить Sent; ошибка → пометить Failed.
    /// Весь push сериализуется (<see cref="_pushLock"/>).
    /// </summary>
    public async Task<PushResult> PushSalesAsync(CancellationToken ct = default)
    {
        await _pushLock.WaitAsync(ct);
        try { return await PushSalesCoreAsync(ct); }
        finally { _pushLock.Release(); }
    }

    private async Task<PushResult> PushSalesCoreAsync(CancellationToken ct)
    {
        // Takes at most 200 pending sales per push; any remainder stays pending and goes out on
        // the next call, so a large backlog needs repeated pushes.
        var pending = _store.PendingSales(200);
        // An empty queue returns early without calling the server.
        if (pending.Count == 0) return new PushResult(0, 0, false, Array.Empty<PosSaleFailedDto>());

        var batch = new PosSaleBatchDto
        {
            IdempotencyKey = StableBatchKey(pending.Select(s => s.ClientSaleId)),
            Sales = pending,
        };

        var resp = await _api.AcceptSalesAsync(batch, ct);

        // Only ids the server reports are marked; sales missing from both lists stay pending and
        // are resent in a later batch.
        foreach (var a in resp.Accepted) _store.MarkSent(a.ClientSaleId);
        foreach (var f in resp.Failed) _store.MarkFailed(f.ClientSaleId, f.Error);

        return new PushResult(resp.Accepted.Count, resp.Failed.Count, resp.ReplayedFromCache, resp.Failed);
    }

    /// <summary>Детерминированный ключ батча: одни и те же clientSaleId → один и тот же ключ (MD5 от отсортированного списка).</summary>
    public static Guid StableBatchKey(IEnumerable<Guid> clientSaleIds)
    {
        // Ids are sorted ordinally before joining, so the same set of sales in any order gives the
        // same key; the "N" format keeps the text free of dashes and braces.
        var src = string.Join(",", clientSaleIds.Select(g => g.ToString("N")).OrderBy(x => x, StringComparer.Ordinal));
        // MD5 returns 16 bytes, exactly the size a Guid constructor takes, so the digest becomes
        // the key directly.
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(src)));
    }
}
