/*
 * Compares version strings part by part after splitting on '.', '-' and '+', and reports whether
 * the remote one is newer.
 */
namespace rennevex.Pos.Core.Logic;

/// <summary>Сравнение версий «1.2.3».</summary>
public static class UpdateCheck
{
    public static bool IsNewer(string local, string remote)
    {
        var l = Parse(local);
        var r = Parse(remote);
        var n = Math.Max(l.Length, r.Length);
        for (var i = 0; i < n; i++)
        {
            // Absent parts count as zero, so 1.2 against 1.2.0 is not newer.
            var a = i < l.Length ? l[i] : 0;
            var b = i < r.Length ? r[i] : 0;
            if (b != a) return b > a;
        }
        return false;
    }

    private static int[] Parse(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return [];
        var parts = new List<int>();
        foreach (var p in v.Trim().Split('.', '-', '+'))
        {
            // Parsing stops at the first non-numeric part, so 1.x.3 yields [1].
            if (!int.TryParse(p, out var n)) break;
            parts.Add(n);
        }
        return parts.ToArray();
    }
}
