using SkiaSharp;

namespace rennevex.Pos.Tooling;

/// <summary>
/// Сравнение двух папок скриншотов (--screenshots/--density): кадры с одинаковыми именами
/// сравниваются попиксельно; печатаются различающиеся и отсутствующие кадры.
/// Запуск: POS --compare A B. Код выхода 0 = все кадры совпали.
/// </summary>
public static class CompareRunner
{
    /// <summary>
    /// Returns 0 when every frame is in both folders and pixel-identical, 1 when any differs or is
    /// missing, 2 when the folders are not given or do not exist.
    /// </summary>
    public static int Run(string[] args)
    {
        var dirs = args.SkipWhile(a => a != "--compare").Skip(1).Take(2).ToArray();
        if (dirs.Length < 2 || !Directory.Exists(dirs[0]) || !Directory.Exists(dirs[1]))
        {
            Console.WriteLine("Укажите две папки со скриншотами: --compare A B");
            return 2;
        }

        var a = Directory.GetFiles(dirs[0], "*.png").Select(Path.GetFileName).ToHashSet();
        var b = Directory.GetFiles(dirs[1], "*.png").Select(Path.GetFileName).ToHashSet();
        int same = 0, differ = 0, missing = 0;

        foreach (var name in a.Union(b).OrderBy(n => n, StringComparer.Ordinal))
        {
            if (!a.Contains(name) || !b.Contains(name))
            {
                missing++;
                Console.WriteLine($"[нет]  {name}: нет в {(a.Contains(name) ? dirs[1] : dirs[0])}");
                continue;
            }
            var diff = Diff(Path.Combine(dirs[0], name!), Path.Combine(dirs[1], name!));
            if (diff is null) { same++; continue; }
            differ++;
            Console.WriteLine($"[diff] {name}: {diff}");
        }

        Console.WriteLine($"[done] совпадают {same}, различаются {differ}, отсутствуют {missing}");
        return differ == 0 && missing == 0 ? 0 : 1;
    }

    /// <summary>Null when the frames are the same; otherwise how they differ.</summary>
    private static string? Diff(string fileA, string fileB)
    {
        using var x = SKBitmap.Decode(fileA);
        using var y = SKBitmap.Decode(fileB);
        if (x is null || y is null) return "не PNG";
        if (x.Width != y.Width || x.Height != y.Height) return $"размер {x.Width}x{x.Height} ≠ {y.Width}x{y.Height}";

        // Both frames come from the same renderer, so they decode to the same pixel format and
        // a pixel is equal when its bytes are.
        var px = x.GetPixelSpan();
        var py = y.GetPixelSpan();
        var bpp = x.BytesPerPixel;
        var changed = 0;
        for (var i = 0; i < px.Length; i += bpp)
            if (!px.Slice(i, bpp).SequenceEqual(py.Slice(i, bpp))) changed++;
        var total = x.Width * x.Height;
        return changed == 0 ? null : $"{changed} пикс. из {total} ({100.0 * changed / total:0.##}%)";
    }
}
