/*
 * Records for a shift report: cash and card totals for sales and returns, per-product quantities,
 * drawer movements and the expected-versus-actual cash check.
 */
using System.Text.Json.Serialization;

namespace rennevex.Pos.Core.Sync;

public record ShiftSales(decimal cash, decimal card);

public record ShiftProductRow(
    string name,
    decimal soldQty,
    decimal soldAmount,
    decimal returnedQty,
    decimal returnedAmount);

/// <summary>
/// In and Out are capitalized because in and out are C# keywords; the attributes keep the JSON keys
/// lowercase like the other fields.
/// </summary>
public record ShiftDrawer([property: JsonPropertyName("in")] decimal In,
                          [property: JsonPropertyName("out")] decimal Out);

public record ShiftReportDto(
    string number,
    decimal openingFloat,
    ShiftSales sales,
    ShiftSales returns,
    decimal expectedCash,
    decimal? actualCash,
    decimal cashDifference,
    IReadOnlyList<ShiftProductRow>? byProduct = null,
    bool overLimit24h = false,
    ShiftDrawer? drawer = null);
