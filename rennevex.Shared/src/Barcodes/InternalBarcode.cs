namespace rennevex.Shared.Barcodes;

/// <summary>
/// Генератор и валидатор внутреннего штрихкода с весом/ценой (EAN-13,
/// префикс 20–29, agro.md §8.20 / ADR-005). Контрольную цифру считает
/// алгоритмом EAN-13; тот же алгоритм зашит в сканеры POS — поэтому
/// штрихкод распознаётся любым сканером и без подключения к серверу
/// (edge-сценарий «товар взвешен — сервер недоступен» не сломан).
/// </summary>
public static class InternalBarcode
{
    /// <summary>
    /// Контрольная цифра EAN-13 для 12-значной части кода (стандартный алгоритм).
    /// </summary>
    public static int Ean13CheckDigit(string body12)
    {
        // body12 must hold at least 12 characters; only the first 12 are read, and each is assumed
        // to be an ASCII digit.
        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            var d = body12[i] - '0';
            // Позиции с весом 1 — чётные индексы 0-based (как в GS1-эталоне)
            sum += i % 2 == 0 ? d : d * 3;
        }

        // The outer % 10 maps a sum already divisible by 10 to 0 rather than 10. For example, a
        // sum of 57 gives 3, and a sum of 60 gives 0.
        return (10 - sum % 10) % 10;
    }

    /// <summary>Выбирает первый свободный диапазон 20–29, иначе 90–99.</summary>
    public static int PickPrefix(WeightedBarcodeSettings settings)
    {
        // When Enabled is false this set stays empty, so the configured prefixes are ignored and
        // 20 is returned.
        var used = new HashSet<int>();
        if (settings.Enabled)
        {
            foreach (var p in settings.WeightPrefixes)
            {
                used.Add(p);
            }

            foreach (var p in settings.PricePrefixes)
            {
                used.Add(p);
            }
        }

        for (var p = 20; p <= 29; p++)
        {
            if (!used.Contains(p))
            {
                return p;
            }
        }

        // This range is reached only when every prefix from 20 to 29 is configured. With the
        // default lists enabled, the result is 90.
        for (var p = 90; p <= 99; p++)
        {
            if (!used.Contains(p))
            {
                return p;
            }
        }

        // Крайний случай: все префиксы 20–29 и 90–99 заняты
        return 2;
    }

    /// <summary>
    /// Сгенерировать валидный 13-значный внутренний код.
    /// </summary>
    public static string Generate(WeightedBarcodeSettings? settings = null, Random? rnd = null)
    {
        settings ??= WeightedBarcodeSettings.Default;
        rnd ??= Random.Shared;
        var prefix = PickPrefix(settings);
        var body = new char[12];
        // Two-digit prefixes produce body[0] and body[1]. The fallback 2 becomes "02".
        body[0] = (char)('0' + prefix / 10);
        body[1] = (char)('0' + prefix % 10);
        for (var i = 2; i < 12; i++)
        {
            // The remaining 10 digits are random, so repeated calls can produce the same code.
            body[i] = (char)('0' + rnd.Next(0, 10));
        }

        var bodyStr = new string(body);
        return bodyStr + Ean13CheckDigit(bodyStr).ToString();
    }
}
