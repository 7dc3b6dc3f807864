using rennevex.Shared.Pos.V1;
using Refit;

namespace rennevex.Pos.Core.Sync;

/// <summary>
/// Контракт сервера для POS: синхронизация справочников, приём продаж,
/// поиск чека для возврата и кассовые смены (версия контракта v1).
/// </summary>
[Headers("X-Pos-Api-Version: 1")]
public interface IServerApi
{
    /// <summary>Скачать снимок справочников. <paramref name="since"/> — дельта-курсор;
    /// null — полный снимок.</summary>
    [Get("/api/pos/v1/sync")]
    Task<PosSyncResponse> SyncAsync([Query] DateTime? since, CancellationToken ct = default);

    /// <summary>Принять пакет продаж; ответ — статус каждого документа.</summary>
    [Post("/api/pos/v1/sales")]
    Task<PosSaleBatchResponse> AcceptSalesAsync([Body] PosSaleBatchDto batch, CancellationToken ct = default);

    /// <summary>Версия и возможности сервера.</summary>
    [Get("/api/pos/v1/version")]
    Task<PosVersionDto> VersionAsync(CancellationToken ct = default);

    /// <summary>Чек по номеру для возврата.</summary>
    [Get("/api/pos/v1/sales/by-number/{number}")]
    Task<PosReturnLookupDto> ReturnLookupAsync(string number, CancellationToken ct = default);

    /// <summary>Текущий пользователь.</summary>
    [Get("/api/me")]
    Task<MeDto> MeAsync(CancellationToken ct = default);

    /// <summary>Быстрое создание товара.</summary>
    [Post("/api/catalog/products/quick")]
    Task<QuickCreatedProductDto> QuickCreateProductAsync([Body] QuickCreateProductBody body, CancellationToken ct = default);

    // ---- кассовые смены ----

    /// <summary>Точки продаж — список для выбора кассы.</summary>
    [Get("/api/catalog/retail-points")]
    Task<PagedDto<RetailPointDto>> RetailPointsAsync([Query] int pageSize = 200, CancellationToken ct = default);

    /// <summary>Денежные счета.</summary>
    [Get("/api/money/accounts")]
    Task<PagedDto<MoneyAccountDto>> MoneyAccountsAsync([Query] int pageSize = 200, CancellationToken ct = default);

    /// <summary>Счета для кассовых смен.</summary>
    [Get("/api/money/shifts/accounts")]
    Task<List<ShiftAccountDto>> ShiftAccountsAsync(CancellationToken ct = default);

    /// <summary>Открытая смена точки (ответ вместе со статусом HTTP).</summary>
    [Get("/api/money/shifts/current")]
    Task<ApiResponse<CurrentShiftDto>> CurrentShiftAsync([Query] Guid retailPointId, CancellationToken ct = default);

    /// <summary>Открыть смену.</summary>
    [Post("/api/money/shifts/open")]
    Task<OpenShiftResultDto> OpenShiftAsync([Body] OpenShiftBody body, CancellationToken ct = default);

    /// <summary>Закрыть смену.</summary>
    [Post("/api/money/shifts/{id}/close")]
    Task<CloseShiftResultDto> CloseShiftAsync(Guid id, [Body] CloseShiftBody body, CancellationToken ct = default);

    /// <summary>Операция с денежным ящиком смены.</summary>
    [Post("/api/money/shifts/{id}/drawer")]
    Task DrawerAsync(Guid id, [Body] DrawerBody body, CancellationToken ct = default);

    /// <summary>Отчёт по смене.</summary>
    [Get("/api/money/shifts/{id}/report")]
    Task<ShiftReportDto> ShiftReportAsync(Guid id, CancellationToken ct = default);
}
