/*
 * Data for one open cashier shift: identifiers, retail point, cash and optional acquiring
 * accounts, opening float and opening time.
 */
using System;
namespace rennevex.Pos.Core.Models;

/// <summary>Открытая смена кассира.</summary>
public sealed class PosShift
{
    public required Guid Id { get; init; }
    public required string Number { get; init; }
    public required Guid RetailPointId { get; init; }
    public required Guid CashAccountId { get; init; }
    public Guid? AcquiringAccountId { get; init; }
    public required decimal OpeningFloat { get; init; }
    /// <summary>
    /// Unless an initializer sets it, this takes the current UTC time when the object is created.
    /// </summary>
    public DateTime OpenedAt { get; init; } = DateTime.UtcNow;
}
