/*
 * Tests the cart rules and how a cart becomes a queued sale. Inside Cart, lines merge, discounts
 * are clamped and quantities change. Checkout.BuildSale then spreads the cart discount over the
 * lines, picks the payment kind from the cash and card amounts, and refuses an empty cart. Several
 * tests compare Cart.Totals() with the built sale so the two stay in agreement.
 */
using rennevex.Pos.Core.Logic;
using rennevex.Pos.Core.Models;
using rennevex.Shared.Pos.V1;
using Xunit;

namespace rennevex.Pos.Tests;

public class CartTests
{
    static readonly CheckoutContext Ctx = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

    /// <summary>
    /// Weighed products get unit code 166 and weight packaging, pieces get 796. VAT is enabled only
    /// when a rate above zero is given.
    /// </summary>
    static PosProduct Product(decimal price, bool weighed = false, decimal vat = 0m) => new()
    {
        Id = Guid.NewGuid(), Name = "Товар", Barcodes = [], UnitCode = weighed ? "166" : "796",
        Packaging = weighed ? PosPackaging.Weight : PosPackaging.Piece, VatPercent = vat, VatEnabled = vat > 0, Price = price,
    };

    [Fact]
    public void Sale_CartToQueuedSale_KeepsTotal()
    {
        var cart = new Cart();
        var milk = Product(450m, vat: 12m);
        cart.AddProduct(milk);
        cart.AddProduct(milk);
        cart.AddProduct(Product(1200m, weighed: true), 0.5m);
        cart.SetCartDiscount(100m);
        var t = cart.Totals();

        var sale = Checkout.BuildSale(cart, t.Total + 200m, 0m, Ctx);

        // Subtotal is 2 × 450 + 0.5 × 1200 = 1500. Spread by line amount, the 100 cart discount
        // takes 60 from the 900 of milk, which leaves the 840 the VAT is taken from.
        Assert.Equal((1500m, 1400m, 2, 90m), (t.Subtotal, t.Total, t.LineCount, t.Vat));   // НДС с оплаченной суммы: 840 × 12 / 112
        Assert.Equal(t.Total, sale.Lines.Sum(l => decimal.Round(l.UnitPrice * l.Quantity, 2) - l.Discount));
        Assert.Equal((PosSalePayment.Cash, Ctx.CashShiftId), (sale.Payment, sale.CashShiftId));
    }

    [Fact]
    public void AddProduct_MergesOnlyUndiscountedPieces()
    {
        var cart = new Cart();
        var piece = Product(100m);
        var cheese = Product(2000m, weighed: true);

        var first = cart.AddProduct(piece);
        Assert.Same(first, cart.AddProduct(piece, 2m));
        cart.SetLineDiscount(first, 50m);
        // Once the line carries a discount, a further scan opens a new line instead of growing the
        // discounted one.
        Assert.NotSame(first, cart.AddProduct(piece));
        Assert.Equal(80m, cart.AddProduct(piece, 1m, 80m).UnitPrice);   // цена с этикетки — своя строка
        cart.AddProduct(cheese, 0.3m);
        cart.AddProduct(cheese, 0.3m);

        // The 3 is the first scan plus the merged 2. The weighed lines do not merge, even for the
        // same product and weight.
        Assert.Equal([3m, 1m, 1m, 0.3m, 0.3m], cart.Lines.Select(l => l.Quantity));
        Assert.Throws<ArgumentException>(() => cart.AddProduct(cheese, 0m));
    }

    [Fact]
    public void Discounts_AreClamped_AndZeroQuantityRemovesLine()
    {
        var cart = new Cart();
        var a = cart.AddProduct(Product(100m), 2m);
        cart.AddProduct(Product(50m));

        // A line discount cannot exceed the line amount, 2 × 100 = 200. The cart discount is then
        // capped at what remains, 0 + 50.
        cart.SetLineDiscount(a, 500m);
        Assert.Equal(200m, a.Discount);
        cart.SetCartDiscount(100m);
        Assert.Equal(50m, cart.CartDiscount);

        cart.SetLineDiscount(a, 0m);
        cart.SetCartDiscount(100m);
        cart.SetQuantity(a, 0m);                                  // строки стало меньше скидки на чек
        var t = cart.Totals();
        // With line a removed only the 50 line is left, so Totals clamps the earlier 100 cart
        // discount to 50 and the total to 0.
        Assert.Equal((1, 50m, 0m), (t.LineCount, t.CartDiscount, t.Total));
    }

    [Fact]
    public void Snapshot_RestoresIndependentCopy()
    {
        var cart = new Cart();
        var line = cart.AddProduct(Product(100m), 2m);
        cart.SetCartDiscount(20m);
        var snap = cart.Snapshot();

        line.Quantity = 9m;
        cart.Clear();
        // The snapshot keeps its own lines, so edits to the live line before and after Restore
        // never reach it. Each Restore brings back quantity 2 and a total of 200 − 20 = 180.
        cart.Restore(snap);
        cart.Lines[0].Quantity = 5m;
        cart.Restore(snap);

        Assert.Equal((2m, 20m, 180m), (cart.Lines[0].Quantity, cart.CartDiscount, cart.Totals().Total));
    }

    [Fact]
    public void BuildSale_SpreadsCartDiscount_RemainderToLastPositiveLine()
    {
        var cart = new Cart();
        foreach (var p in new[] { 10m, 10m, 10m, 0m }) cart.AddProduct(Product(p));
        cart.SetCartDiscount(10m);

        var sale = Checkout.BuildSale(cart, 1000m, 0m, Ctx);

        // 10 spread over amounts of 10, 10, 10 and 0 gives 3.33 each. The leftover cent goes to
        // the last line with a positive amount, not to the zero-price line.
        Assert.Equal([3.33m, 3.33m, 3.34m, 0m], sale.Lines.Select(l => l.Discount));
    }

    [Fact]
    public void BuildSale_CartDiscountFollowsShrunkLines()
    {
        var cart = new Cart();
        var line = cart.AddProduct(Product(50m), 3m);
        cart.SetCartDiscount(100m);
        cart.SetQuantity(line, 1m);

        var sale = Checkout.BuildSale(cart, 0m, 0m, Ctx);

        // Cutting the line from 150 to 50 leaves a set cart discount of 100, more than the line is
        // worth. The spread in the sale must equal the clamped figure from Totals.
        Assert.Equal(cart.Totals().CartDiscount, sale.Lines.Sum(l => l.Discount));
    }

    [Theory]
    [InlineData(500, 0, PosSalePayment.Cash)]
    [InlineData(0, 500, PosSalePayment.Card)]
    [InlineData(200, 300, PosSalePayment.Mixed)]
    public void BuildSale_PaymentKind(int cash, int card, int kind)
    {
        var cart = new Cart();
        cart.AddProduct(Product(500m));

        Assert.Equal(kind, Checkout.BuildSale(cart, cash, card, Ctx).Payment);
    }

    [Fact]
    public void BuildSale_EmptyCartRefused() =>
        Assert.Throws<InvalidOperationException>(() => Checkout.BuildSale(new Cart(), 0m, 0m, Ctx));
}
