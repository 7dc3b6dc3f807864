namespace rennevex.Shared.Pos.V1;

/// <summary>
/// Данные оригинального продажного чека для оформления возврата на POS
/// (agro.md 8.12, §4.2 «штрихкод / № чека»). Содержит строки с остатком
/// возвратного объёма <see cref="PosReturnLineDto.ReturnableQty"/>.
/// </summary>
public record PosReturnLookupDto
{
    /// <summary>Идентификатор продажного чека (<c>Sales.Id</c>).</summary>
    public required Guid SaleId { get; init; }

    /// <summary>Номер чека продажи.</summary>
    public required string Number { get; init; }

    /// <summary>Дата продажи (UTC).</summary>
    public required DateTime Date { get; init; }

    /// <summary>Метод оплаты оригинальной продажи (<c>PosPaymentCodes</c>).</summary>
    public required int Payment { get; init; }

    /// <summary>Строки продажи с остатком возвратного объёма.</summary>
    public required IReadOnlyList<PosReturnLineDto> Lines { get; init; }
}

/// <summary>
/// Строка оригинального чека для полного/частичного возврата (agro.md 8.12).
/// </summary>
public record PosReturnLineDto
{
    /// <summary>Агрегат-корень товара (стабильный идентификатор).</summary>
    public required Guid ProductId { get; init; }

    /// <summary>Наименование товара.</summary>
    public required string Name { get; init; }

    /// <summary>Код единицы маркетплейса.</summary>
    public required string UnitCode { get; init; }

    /// <summary>Штрихкод товара (показывается под наименованием).</summary>
    public string? Barcode { get; init; }

    /// <summary>Краткое обозначение единицы измерения.</summary>
    public string UnitShort { get; init; } = "шт";

    /// <summary>Цена за единицу на момент оригинальной продажи.</summary>
    public required decimal UnitPrice { get; init; }

    /// <summary>Объём по оригинальному чеку.</summary>
    public required decimal SoldQty { get; init; }

    /// <summary>Уже возвращённый объём (по связанным возвратным чекам).</summary>
    public required decimal ReturnedQty { get; init; }

    /// <summary>Остаток доступный к возврату: <c>SoldQty − ReturnedQty</c>. 0 — позиция исчерпана.</summary>
    public required decimal ReturnableQty { get; init; }
}
