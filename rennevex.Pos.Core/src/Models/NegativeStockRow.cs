namespace rennevex.Pos.Core.Models;

/// <summary>
/// Строка с отрицательным остатком: имя товара, код ЕИ и величина остатка.
/// </summary>
public sealed record NegativeStockRow(string Name, string UnitCode, decimal Quantity);
