namespace rennevex.Pos.Core.Logic;

/// <summary>
/// Расчёт наличных в кассе (чистая логика, как <see cref="PaymentMath"/>).
///
/// ВНЕСЕНИЕ кладёт наличку в ящик, ВЫПЛАТА — забирает: ожидаемое = фонд + продажи
/// − возвраты + внесения − выплаты.
/// </summary>
public static class ShiftMath
{
    /// <summary>
    /// Ожидаемое кол-во наличных в ящике: фонд + наличные продажи − наличные
    /// возвраты + внесения − выплаты. Округление до копеек — как
    /// <see cref="PaymentMath"/>.
    /// </summary>
    public static decimal ExpectedCash(decimal openingFloat, decimal salesCash, decimal returnsCash,
        decimal drawerIn, decimal drawerOut) =>
        decimal.Round(openingFloat + salesCash - returnsCash + drawerIn - drawerOut, 2);

    /// <summary>Излишки (+) / недостача (−): фактические наличные минус ожидаемо.</summary>
    public static decimal CashDifference(decimal actualCash, decimal expectedCash) =>
        decimal.Round(actualCash - expectedCash, 2);
}
