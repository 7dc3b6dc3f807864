/*
 * Tests weighted-label barcode handling: parsing a scanned code into a lookup key plus an embedded
 * weight or price, building parser settings from text, the EAN-13 check digit, and generating
 * internal codes on free prefixes. The first test follows the scan path end to end. An in-memory
 * store is seeded through ApplySync, the full code and then the label's product code are looked
 * up, and the weight becomes a cart line whose total is checked.
 */
using rennevex.Pos.Core.Data;
using rennevex.Pos.Core.Logic;
using rennevex.Shared.Barcodes;
using rennevex.Shared.Pos.V1;
using Xunit;

namespace rennevex.Pos.Tests;

public class BarcodeTests
{
    [Fact]
    public void WeightedLabelScan_FindsCardByLookupAndAddsWeighedLine()
    {
        using var store = PosStore.InMemory();
        var id = Guid.NewGuid();
        store.ApplySync(FakeApi.Sync(DateTime.UtcNow,
            [StoreTests.Card(id, "Сыр", ["00123"], packaging: 2)],
            [StoreTests.Price(id, 690m, DateTime.UtcNow)]));
        // Prefix 21 marks weight, 26 marks price, and the product code takes 5 digits, so
        // 2100123012343 splits into 21 | 00123 | 01234 | 3.
        var settings = WeightedBarcodeSettings.Create(true, "21", "26", 5);

        // как SaleViewModel.Scan: сначала полный код, затем код товара из этикетки
        var parsed = BarcodeParser.Parse("2100123012343", settings);
        var found = store.FindAllByBarcode(parsed.Raw);
        if (found.Count == 0) found = store.FindAllByBarcode(parsed.Lookup);
        var cart = new Cart();
        // The label's 01234 becomes 1.234 kg, so the total is 690 × 1.234 = 851.46.
        var line = cart.AddProduct(Assert.Single(found), parsed.EmbeddedWeight!.Value);

        Assert.True(line.IsWeighed);
        Assert.Equal(1.234m, line.Quantity);
        Assert.Equal(851.46m, cart.Totals().Total);
    }

    [Theory]
    [InlineData("21-00123-01234-3", true, 5, "00123", true, 1.234, null)]   // вес, разделители убраны
    [InlineData("2600123012345", true, 5, "00123", true, null, 12.34)]      // цена
    [InlineData("2100123401255", true, 6, "001234", true, 0.125, null)]     // длина кода товара сдвигает вес
    [InlineData("4601234567893", true, 5, "4601234567893", false, null, null)] // префикс не весовой
    [InlineData("210012301234", true, 5, "210012301234", false, null, null)]   // не 13 цифр
    [InlineData("2100123012343", false, 5, "2100123012343", false, null, null)] // весовые выключены
    [InlineData("2100123012343", null, 5, "2100123012343", false, null, null)]  // настройки по умолчанию — выключены
    [InlineData("ABC", true, 5, "ABC", false, null, null)]                      // без цифр — как есть
    public void Parse_WeightAndPriceRules(string raw, bool? enabled, int codeDigits, string lookup, bool weighted, double? kg, double? price)
    {
        // A null enabled flag uses the overload without settings, which the cases show keeps
        // weighted codes off. Price case: 26 | 00123 | 01234 | 5 gives 12.34. With 6 code digits,
        // 21 | 001234 | 0125 | 5 leaves four weight digits, so the weight is 0.125 kg.
        var p = enabled is null
            ? BarcodeParser.Parse(raw)
            : BarcodeParser.Parse(raw, WeightedBarcodeSettings.Create(enabled.Value, "21", "26", codeDigits));

        Assert.Equal((lookup, weighted, (decimal?)kg, (decimal?)price), (p.Lookup, p.IsWeighted, p.EmbeddedWeight, p.EmbeddedPrice));
    }

    [Fact]
    public void SettingsCreate_SkipsBadValuesAndFallsBack()
    {
        // The weight list drops x and the three-digit 120. A blank price list falls back to the
        // defaults, and 9 code digits is replaced by 5.
        var s = WeightedBarcodeSettings.Create(true, "20; 21,x,120", " ", 9);

        Assert.Equal([20, 21], s.WeightPrefixes);
        Assert.Equal(WeightedBarcodeSettings.Default.PricePrefixes, s.PricePrefixes);
        Assert.Equal(5, s.CodeDigits);
    }

    /// <summary>
    /// EAN-13 weights the digits 1, 3, 1, 3… from the left. For 400638133393 that gives 20 + 3 × 23
    /// = 89, so the check digit is 1.
    /// </summary>
    [Theory]
    [InlineData("400638133393", 1)]
    [InlineData("100000000003", 0)]   // сумма кратна 10
    public void Ean13CheckDigit(string body, int check) => Assert.Equal(check, InternalBarcode.Ean13CheckDigit(body));

    [Theory]
    [InlineData(false, "20", "", "20")]                                    // выключены — префиксы не заняты
    [InlineData(true, "20 21 22", "23", "24")]
    [InlineData(true, "20,21,22,23,24", "25,26,27,28,29", "90")]
    [InlineData(true, "20,21,22,23,24,25,26,27,28,29", "90,91,92,93,94,95,96,97,98,99", "02")]
    public void Generate_TakesFreePrefixAndValidCheckDigit(bool enabled, string w, string p, string prefix)
    {
        // The fixed seed makes the code repeatable. The cases take the first free prefix from 20
        // upward, then 90, and finally 02 once 20–29 and 90–99 are all in use.
        var code = InternalBarcode.Generate(WeightedBarcodeSettings.Create(enabled, w, p, 5), new Random(7));

        Assert.Equal(13, code.Length);
        Assert.StartsWith(prefix, code);
        Assert.Equal(code[12] - '0', InternalBarcode.Ean13CheckDigit(code));
    }
}
