/*
 * Rounds the due total and the combined cash and card payment to kopecks, then reports whether the
 * payment covers the total, with either change or a shortfall.
 */
namespace rennevex.Pos.Core.Logic;

public readonly record struct PaymentResult(bool Sufficient, decimal Paid, decimal Due, decimal Change, decimal Shortfall);

/// <summary>Расчёт оплаты и сдачи.</summary>
public static class PaymentMath
{
    /// <summary>Допуск при сравнении внесённой суммы с суммой к оплате.</summary>
    private const decimal Eps = 0.005m;

    public static PaymentResult Compute(decimal total, decimal paidCash, decimal paidCard = 0m)
    {
        var d = decimal.Round(total, 2);
        var paid = decimal.Round(paidCash + paidCard, 2);
        // Both sides are already rounded to kopecks, so the 0.005 tolerance only absorbs
        // differences smaller than one kopeck.
        var ok = paid + Eps >= d;
        var change = ok ? Math.Max(0, decimal.Round(paid - d, 2)) : 0m;
        var shortfall = ok ? 0m : decimal.Round(d - paid, 2);
        return new PaymentResult(ok, paid, d, change, shortfall);
    }
}
