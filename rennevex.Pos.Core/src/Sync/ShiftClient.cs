/*
 * Records for money accounts, the current shift, and the bodies and results for opening and
 * closing a shift.
 */
using System;
using Refit;

namespace rennevex.Pos.Core.Sync;

public record MoneyAccountDto(Guid id, string name, int kind, Guid? storeId, bool isActive);

public record ShiftAccountDto(Guid id, string name, int kind, Guid? storeId);
/// <summary>
/// Both shift and isMine are nullable, so a reply with open false can carry neither a shift nor an
/// ownership flag.
/// </summary>
public record CurrentShiftDto(bool open, ShiftDto? shift, bool? isMine);
public record ShiftDto(
    Guid id,
    string number,
    Guid retailPointId,
    Guid cashAccountId,
    Guid? acquiringAccountId,
    decimal openingFloat);

/// <summary>
/// A cash account is required when opening, while the acquiring account may be left null.
/// </summary>
public record OpenShiftBody(Guid RetailPointId, Guid CashAccountId, Guid? AcquiringAccountId, decimal OpeningFloat);
public record OpenShiftResultDto(Guid id, string number);
public record CloseShiftBody(decimal ActualCash, string Notes);
