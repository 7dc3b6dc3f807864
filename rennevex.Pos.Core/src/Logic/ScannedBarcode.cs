using rennevex.Shared.Barcodes;

namespace rennevex.Pos.Core.Logic;

/// <summary>
/// Распарсенный EAN-штрихкод для кассы: поиск в каталоге (нормализованный КЛЮЧ),
/// флаг весового кода (префикс 2) и встроенные базовые вес/цена (маска «ВВВВВ.ВВ» / «ЦЦЦ.ЦЦ»).
/// Унифицировано с производством/приёмкой через <see cref="WeightedBarcode"/>: одна логика
/// префиксов 20 (цена) / 21 (вес) для серий 29 и 2, идентификатор без веса на конце.
/// </summary>
public readonly record struct ScannedBarcode(
    string Raw,
    string Lookup,
    bool IsWeighted,
    decimal? EmbeddedWeight,
    decimal? EmbeddedPrice);

public static class BarcodeParser
{
    /// <summary>Разбор кассового штрихкода по правилам по умолчанию (серии 20/21/29).</summary>
    public static ScannedBarcode Parse(string raw) => Parse(raw, null);

    /// <summary>
    /// Разбор штрихкода. Правила весового кода (включён ли, длина, разделитель, как читать вес/цена)
    /// берутся из <paramref name="settings"/> — выставляются в справочнике «Весовые штрихкоды» («Экран»).
    /// </summary>
    public static ScannedBarcode Parse(string raw, WeightedBarcodeSettings? settings)
    {
        // All prefix, length and weight/price rules live in WeightedBarcode; with null settings it
        // uses its own defaults.
        var p = WeightedBarcode.Parse(raw, settings);
        // WeightKg is passed through as the embedded weight, so its value is in kilograms whatever
        // the product's own unit.
        return new ScannedBarcode(p.Raw, p.Lookup, p.IsWeighted, p.WeightKg, p.Price);
    }
}
