/*
 * Converts a scanned string into a ParsedBarcode. Non-digits are stripped first. A 13-digit code
 * whose two-digit prefix is listed in the settings is split into a product lookup code and an
 * embedded value; the last digit is not part of that value. Anything else is returned unweighted.
 */
namespace rennevex.Shared.Barcodes;

public readonly record struct ParsedBarcode(
    string Raw,
    string Lookup,
    bool IsWeighted,
    WeightedValueKind ValueKind,
    decimal? WeightKg,
    decimal? Price)
{
    /// <summary>Back-compat alias for <see cref="WeightKg"/>.</summary>
    public decimal? EmbeddedQuantity => WeightKg;
}

public static class WeightedBarcode
{
    public static ParsedBarcode Parse(string raw, WeightedBarcodeSettings? settings = null)
    {
        settings ??= WeightedBarcodeSettings.Default;
        var digits = new string((raw ?? string.Empty).Where(char.IsDigit).ToArray());

        if (settings.Enabled && digits.Length == 13)
        {
            var prefix = int.Parse(digits[..2]);
            bool isWeight = settings.WeightPrefixes.Contains(prefix);
            bool isPrice = settings.PricePrefixes.Contains(prefix);
            if (isWeight || isPrice)
            {
                var codeDigits = Math.Clamp(settings.CodeDigits, 1, 8);
                var lookup = digits.Substring(2, Math.Min(codeDigits, 10));
                // Example with CodeDigits 5 and "2112345012507": prefix 21 gives lookup "12345"
                // and value "01250", which is 1250. That is 1.250 kg if 21 is a weight prefix, or
                // 12.50 if it is a price prefix.
                var valueStart = 2 + codeDigits;
                var valueLength = Math.Max(0, 12 - valueStart);
                var rawValue = valueLength > 0 ? int.Parse(digits.Substring(valueStart, valueLength)) : 0;

                if (isWeight)
                {
                    var weightKg = decimal.Round(rawValue / 1000m, 3, MidpointRounding.AwayFromZero);
                    return new ParsedBarcode(digits, lookup, true, WeightedValueKind.WeightKg, weightKg, null);
                }

                var price = decimal.Round(rawValue / 100m, 2, MidpointRounding.AwayFromZero);
                return new ParsedBarcode(digits, lookup, true, WeightedValueKind.Price, null, price);
            }
        }

        // Input with no digits keeps its raw text (null becomes empty), so it can still serve as a
        // lookup.
        var normalised = digits.Length == 0 ? raw ?? string.Empty : digits;
        return new ParsedBarcode(normalised, normalised, false, WeightedValueKind.None, null, null);
    }
}

public enum WeightedValueKind
{
    None = 0,
    WeightKg,
    Price
}
