namespace rennevex.Shared.Pos.V1;

/// <summary>
/// Результат пакетной загрузки продаж одной смены прасола (ADR-003, agro.md 8.10).
/// POS передаёт <see cref="IdempotencyKey"/> для повтора; при
/// <see cref="ReplayedFromCache"/> = <c>true</c> сервер вернул закэшированный
/// результат без повторной обработки (защита от двойного списания при
/// сетевом сбое на стороне POS).
/// </summary>
public record PosSaleBatchResponse
{
    /// <summary>Зеркалирует <see cref="PosSaleBatchDto.IdempotencyKey"/>.</summary>
    public required Guid IdempotencyKey { get; init; }

    /// <summary>Успешно создано чеков (idempotent: повторный push не дублирует).</summary>
    public required IReadOnlyList<PosSaleAcceptedDto> Accepted { get; init; }

    /// <summary>Чеки, не прошедшие бизнес-валидацию на сервере.</summary>
    public required IReadOnlyList<PosSaleFailedDto> Failed { get; init; }

    /// <summary>True — ответ взят из idempotency cache.</summary>
    public required bool ReplayedFromCache { get; init; }
}

/// <summary>DTO успешно созданного чека с серверным номером (agro.md 8.10).</summary>
public record PosSaleAcceptedDto
{
    /// <summary>Локальный идентификатор чека на POS.</summary>
    public required Guid ClientSaleId { get; init; }

    /// <summary>Серверный идентификатор <c>Sales.Id</c>.</summary>
    public required Guid ServerSaleId { get; init; }

    /// <summary>Серверный порядковый номер чека (<c>Sales.Number</c>).</summary>
    public required string ServerSaleNumber { get; init; }
}

/// <summary>DTO не прошедшего валидацию чека (agro.md 8.10).</summary>
public record PosSaleFailedDto
{
    /// <summary>Локальный идентификатор чека на POS.</summary>
    public required Guid ClientSaleId { get; init; }

    /// <summary>Текст бизнес-ошибки на русском для прасола.</summary>
    public required string Error { get; init; }

    /// <summary>Поле, вызвавшее ошибку (для отладки); <c>null</c> — общая ошибка.</summary>
    public string? Field { get; init; }
}
