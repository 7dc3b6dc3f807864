namespace rennevex.Shared.Barcodes;

/// <summary>
/// Настройки внутреннего EAN-13 штрихкода с весом/ценой (префиксы `20–29`,
/// `90–99` — диапазоны внутренней нумерации, agro.md §8.20). В БД —
/// категория <c>BarcodeSettings</c>; редактируются на AdminWeb, проходят
/// через PreviewPipeline (pricing_engine.md инв. #3).
/// </summary>
public sealed record WeightedBarcodeSettings
{
    /// <summary>Весовая EAN-13 разметка включена (товары с `IsWeighted=true`).</summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Префиксы внутри кода «payload = вес». Валидный внутренний диапазон `20–29`.
    /// </summary>
    public IReadOnlyList<int> WeightPrefixes { get; init; } = [20, 21, 22, 23, 24];

    /// <summary>
    /// Префиксы «payload = цена до копеек» (фикс-цена, agro.md §8.20) — валидный
    /// внутренний диапазон `20–29`, непересекающийся с весовыми префиксами.
    /// Пустой/невалидный CSV или движок до миграции `018_fix_price_barcode`
    /// → безопасный фолбэк <see cref="Default"/>.
    /// </summary>
    public IReadOnlyList<int> PricePrefixes { get; init; } = [25, 26, 27, 28, 29];

    /// <summary>
    /// Сколько цифр 13-значного кода отводится под вес/цену (остальное — код
    /// товара внутри диапазона). <c>5</c>: вес до 99.999 кг (грамм, деление /1000)
    /// и цена до 999.99 ₽ (копейки, деление /100) — agro.md §8.20.
    /// </summary>
    public int CodeDigits { get; init; } = 5;

    /// <summary>Экземпляр настроек по умолчанию (весовая выключена).</summary>
    public static WeightedBarcodeSettings Default { get; } = new();

    /// <summary>
    /// Построить настройки из CSV ключей категории <c>BarcodeSettings</c>
    /// (<c>Enabled</c>, <c>WeightPrefixes</c>, <c>PricePrefixes</c>,
    /// <c>CodeDigits</c>). Значения вне `0–99` пропускаются; пустой CSV → дефолт префиксов.
    /// </summary>
    public static WeightedBarcodeSettings Create(
        bool enabled,
        string weightCsv,
        string priceCsv,
        int codeDigits)
    {
        var p = new WeightedBarcodeSettings
        {
            Enabled = enabled,
        };
        // An empty, null or fully invalid CSV yields an empty list, and the default prefixes are
        // used instead.
        var weights = ParseCsv(weightCsv);
        p = p with { WeightPrefixes = weights is { Count: > 0 } ? weights : Default.WeightPrefixes };
        var prices = ParseCsv(priceCsv);
        p = p with { PricePrefixes = prices is { Count: > 0 } ? prices : Default.PricePrefixes };
        // Any codeDigits outside 1–8, including 0 or a negative value, falls back to 5.
        p = p with { CodeDigits = codeDigits is >= 1 and <= 8 ? codeDigits : 5 };
        return p;
    }

    private static List<int> ParseCsv(string? csv)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(csv))
        {
            return list;
        }

        // Comma, semicolon and space all separate values. For example, "20; 21,22" parses to [20,
        // 21, 22].
        foreach (var part in csv.Split(
            [',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Non-numbers and values outside 0–99 are skipped without an error. Duplicates are
            // kept, and no check stops the same prefix from appearing in both the weight and price
            // lists.
            if (int.TryParse(part, out var v) && v is >= 0 and <= 99)
            {
                list.Add(v);
            }
        }

        return list;
    }
}
