namespace rennevex.Pos.Core.Sync;

using rennevex.Shared.Mobile.V1;
using rennevex.Shared.Pos.V1;
using Refit;

/// <summary>
/// The header on the interface is added by Refit to every request these methods send. Only
/// CurrentShiftAsync returns its result wrapped in ApiResponse, so a non-success status there can
/// be read from the wrapper instead of surfacing as an exception. The other methods throw Refit's
/// ApiException on a non-success status. Guid arguments with no attribute fill the route
/// placeholder of the same name when the contract path has one; otherwise they are sent as query
/// parameters. Renaming id or retailPointId can therefore move a value out of the path.
/// </summary>
[Headers("X-Pos-Api: 1")]
public interface IServerApi
{
    /// <summary>POS-staff push + pull since the given moment.</summary>
    [Get(PosContract.Sync)]
    Task<PosSyncResponse> SyncAsync([Query] DateTime? since, CancellationToken ct = default);

    /// <summary>Live sale batch acceptance.</summary>
    [Post(PosContract.Sales)]
    Task<PosSaleBatchResponse> AcceptSalesAsync([Body] PosSaleBatchDto batch, CancellationToken ct = default);

    /// <summary>Server version handshake.</summary>
    [Get(PosContract.Version)]
    Task<PosVersionDto> VersionAsync(CancellationToken ct = default);

    /// <summary>Resolve a receipt number to its original, prefilling a return. Null when unknown.</summary>
    [Get(PosContract.GetReturnLookup)]
    Task<PosReturnLookupDto?> ReturnLookupAsync([Query] string number, CancellationToken ct = default);

    /// <summary>The calling user's profile.</summary>
    [Get(MobileContract.GetMe)]
    Task<MeDto?> MeAsync(CancellationToken ct = default);

    /// <summary>Create a product on the floor.</summary>
    [Post(PosContract.PostProduct)]
    Task<QuickCreatedProductDto> QuickCreateProductAsync([Body] QuickCreateProductBody body, CancellationToken ct = default);

    /// <summary>Paged retail points.</summary>
    [Get(PosContract.GetRetailPoints)]
    Task<PagedDto<RetailPointDto>> RetailPointsAsync([Query] int pageSize = 500, CancellationToken ct = default);

    /// <summary>Paged money accounts.</summary>
    [Get(PosContract.GetMoneyAccounts)]
    Task<PagedDto<MoneyAccountDto>> MoneyAccountsAsync([Query] int pageSize = 200, CancellationToken ct = default);

    /// <summary>Shift-flagged accounts.</summary>
    [Get(PosContract.GetShiftAccounts)]
    Task<List<ShiftAccountDto>> ShiftAccountsAsync(CancellationToken ct = default);

    /// <summary>The open shift at a point, wrapped with its HTTP status.</summary>
    [Get(PosContract.GetShiftCurrent)]
    Task<ApiResponse<CurrentShiftDto>> CurrentShiftAsync(Guid retailPointId, CancellationToken ct = default);

    /// <summary>Open a shift.</summary>
    [Post(PosContract.PostShiftOpen)]
    Task<OpenShiftResultDto> OpenShiftAsync([Body] OpenShiftBody body, CancellationToken ct = default);

    /// <summary>Close a shift.</summary>
    [Post(PosContract.PostShiftIdClose)]
    Task<CloseShiftResultDto> CloseShiftAsync(Guid id, [Body] CloseShiftBody body, CancellationToken ct = default);

    /// <summary>Log a drawer event on a shift.</summary>
    [Post(PosContract.PostShiftIdDrawer)]
    Task DrawerAsync(Guid id, [Body] DrawerBody body, CancellationToken ct = default);

    /// <summary>The shift report.</summary>
    [Get(PosContract.GetShiftIdReport)]
    Task<ShiftReportDto> ShiftReportAsync(Guid id, CancellationToken ct = default);
}
