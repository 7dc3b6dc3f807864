/*
 * Records for a cash drawer movement request and a shift-close result.
 */
using System.Text.Json.Serialization;

namespace rennevex.Pos.Core.Sync;

public record DrawerBody(int Direction, decimal Amount, string Reason);

public record CloseShiftResultDto(decimal expectedCash, decimal difference);
