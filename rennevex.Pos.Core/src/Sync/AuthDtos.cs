namespace rennevex.Pos.Core.Sync;

/// <summary>
/// Shape-эк(RenneVex.Back/Api/Contracts/IdentityDtos.cs)-той.
/// dto-аагүй (ASP.NET-ийн default snake_case ялгаагүй) — имя нэг байг.
/// </summary>
public record MeDto(Guid? orgId, string[] roles, bool advancedMode,
    string name, string email, string sub,
    Dictionary<string, bool>? permissions = null,
    Guid[]? retailPointIds = null,
    string? displayName = null);

/// <summary>
/// One page of results; total counts every matching row across all pages, so items.Count can be
/// smaller than total and is zero past the last page.
/// </summary>
public record PagedDto<T>(IReadOnlyList<T> items, int total);

/// <summary>Org-ийн салбарууд (RetailPoints) + Store-ууд — session-ы dropdown. storeId=null → flat л
/// salbar.</summary>
public record RetailPointDto(Guid id, string name, string code,
    Guid? storeId, bool isActive);
