using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace rennevex.Pos.Views;

/// <summary>Фирменный логотип. На тёмной теме — белый вариант;
/// на светлой — фирменный цветной PNG.</summary>
public static class Brand
{
    private const string Pkg = "avares://rennevex.Pos/Assets/";

    /// <summary>
    /// The actual variant is used, not the requested one, so the logo follows the theme App sets at
    /// startup.
    /// </summary>
    private static bool IsDark => Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

    /// <summary>
    /// The theme is read only at the moment of the call. Switching themes later needs another call
    /// to swap the logo.
    /// </summary>
    public static void ApplyLogo(Image? target)
    {
        if (target is null) return;
        var file = IsDark ? "prinevex-logo-white.png" : "prinevex-logo-color.png";
        try
        {
            // A missing asset throws here. The catch leaves the Image without a source.
            using var s = AssetLoader.Open(new Uri(Pkg + file));
            target.Source = new Bitmap(s);
        }
        catch { /* нет ассета — логотип просто не показываем */ }
    }

    /// <summary>Иконка окна — фирменный знак в панели задач и заголовке.</summary>
    public static void ApplyWindowIcon(Window window)
    {
        try
        {
            using var s = AssetLoader.Open(new Uri(Pkg + "prinevex.ico"));
            window.Icon = new WindowIcon(s);
        }
        catch { /* нет иконки — окно без неё */ }
    }
}
