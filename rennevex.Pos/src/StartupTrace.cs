/*
 * Records startup timing marks in memory as milliseconds since process start, then appends them as
 * one block to startup.log in the user's roaming application data folder. Flush does not clear the
 * list, so a second Flush writes the earlier marks again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace rennevex.Pos;

/// <summary>Замер скорости запуска: точки копятся в памяти и дописываются в журнал
/// в папке приложения.</summary>
public static class StartupTrace
{
    private static readonly DateTime ProcessStart = SafeStart();
    private static readonly List<string> Marks = [];

    private static DateTime SafeStart()
    {
        try
        {
            // If the start time cannot be read, offsets count from when this class is first
            // initialised.
            return Process.GetCurrentProcess().StartTime.ToUniversalTime();
        }
        catch { return DateTime.UtcNow; }
    }

    // лок: Mark может вызываться из разных потоков.
    public static void Mark(string what)
    {
        // For example, 1234.6 ms elapsed becomes "  1235", rounded and right-aligned to six
        // characters.
        lock (Marks)
            Marks.Add($"{(DateTime.UtcNow - ProcessStart).TotalMilliseconds,6:0} мс  {what}");
    }

    public static void Flush()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                "food-market-pos");
            Directory.CreateDirectory(dir);
            string text;
            // The text is built under the lock, so the file write does not block Mark.
            lock (Marks)
            {
                text = $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine
                     + string.Join(Environment.NewLine, Marks) + Environment.NewLine;
            }
            File.AppendAllText(Path.Combine(dir, "startup.log"), text);
        }
        catch { }
    }
}
