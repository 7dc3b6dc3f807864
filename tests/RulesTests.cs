/*
 * Table-driven checks of pure rules: change and shortfall in payment, shift cash arithmetic,
 * version comparison for updates, and the decision taken when someone logs in on a till. D is an
 * alias for DeviceRegistration.Decision.
 */
using rennevex.Pos.Core.Auth;
using rennevex.Pos.Core.Logic;
using Xunit;
using D = rennevex.Pos.Core.Auth.DeviceRegistration.Decision;

namespace rennevex.Pos.Tests;

public class RulesTests
{
    [Theory]
    [InlineData("1000", "1500", "0", true, "500", "0")]        // наличные со сдачей
    [InlineData("1000", "400", "600", true, "0", "0")]         // смешанная
    [InlineData("1000", "999.996", "0", true, "0", "0")]       // до копейки после округления
    [InlineData("1000", "999.99", "0", false, "0", "0.01")]    // недостача
    public void PaymentMath_ChangeAndShortfall(string total, string cash, string card, bool ok, string change, string shortfall)
    {
        // Cash plus card is compared after rounding to cents. 999.996 counts as 1000.00 and is
        // enough, while 999.99 is 0.01 short.
        var r = PaymentMath.Compute(decimal.Parse(total), decimal.Parse(cash), decimal.Parse(card));

        Assert.Equal((ok, decimal.Parse(change), decimal.Parse(shortfall)), (r.Sufficient, r.Change, r.Shortfall));
    }

    [Fact]
    public void ShiftMath_ExpectedCashAndDifference()
    {
        // 14275 = 5000 + 3775 − 1500 + 10000 − 3000, so the third and fifth arguments are
        // subtracted. The difference is counted minus expected: 14775 − 14275 = 500.
        var expected = ShiftMath.ExpectedCash(5000m, 3775m, 1500m, 10000m, 3000m);

        Assert.Equal(14275m, expected);
        Assert.Equal(500m, ShiftMath.CashDifference(14775m, expected));
    }

    [Theory]
    [InlineData("1.2.9", "1.2.10", true)]      // числа, не текст
    [InlineData("1.10", "1.9", false)]
    [InlineData("1.2", "1.2.0", false)]        // недостающая часть — ноль
    [InlineData("1.2.0", "1.2.1-beta", true)]  // суффикс не мешает
    public void UpdateCheck_IsNewer(string local, string remote, bool newer) =>
        Assert.Equal(newer, UpdateCheck.IsNewer(local, remote));

    [Theory]
    [InlineData(false, true, false, D.NeedSelection)]   // незарегистрирован, администратор — выбрать кассу
    [InlineData(false, false, true, D.NotRegistered)]   // незарегистрирован, кассир — отказ
    [InlineData(true, true, false, D.Proceed)]          // администратор — на любой кассе
    [InlineData(true, false, true, D.Proceed)]          // кассир своей кассы
    [InlineData(true, false, false, D.NotAssigned)]     // чужая касса
    public void DeviceRegistration_Decides(bool registered, bool admin, bool assigned, D expected)
    {
        var point = Guid.NewGuid();
        // When assigned, the user's point list holds the registered point among others. Otherwise
        // it holds only an unrelated id.
        var mine = assigned ? new[] { Guid.NewGuid(), point } : [Guid.NewGuid()];

        // An unregistered till passes null as its point.
        Assert.Equal(expected, DeviceRegistration.Evaluate(registered ? point : null, admin, mine));
    }
}
