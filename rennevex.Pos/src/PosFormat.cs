using System.Globalization;

namespace rennevex.Pos;

/// <summary>
/// Единый формат чисел и сумм для всего приложения — русский, с неразрывным
/// пробелом (1 234 567,80). Настраивается один раз: и ручное форматирование
/// ($"{x:N2}"), и Avalonia-привязки ({Binding :N2}) идут через CurrentCulture.
/// </summary>
public static class PosFormat
{
    public static readonly CultureInfo Culture = BuildCulture();

    /// <summary>
    /// Clones ru-RU because cultures from GetCultureInfo are read-only. Group separators become a
    /// no-break space, so 1234567.8 formats as "1 234 567,80" and never wraps mid-number.
    /// </summary>
    static CultureInfo BuildCulture()
    {
        var c = (CultureInfo)CultureInfo.GetCultureInfo("ru-RU").Clone();
        const string nbsp = "\u00A0";
        c.NumberFormat.NumberGroupSeparator = nbsp;
        c.NumberFormat.CurrencyGroupSeparator = nbsp;
        c.NumberFormat.PercentGroupSeparator = nbsp;
        c.NumberFormat.NumberDecimalSeparator = ",";
        c.NumberFormat.CurrencyDecimalSeparator = ",";
        return c;
    }

    /// <summary>Вызвать первым в Main() — до создания любого окна и потока.</summary>
    public static void Apply()
    {
        // The DefaultThread* settings cover threads created later. CurrentCulture only covers the
        // calling thread, so this must run before any worker or UI thread starts.
        CultureInfo.CurrentCulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
    }
}
