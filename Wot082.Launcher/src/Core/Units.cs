/*
 * Formats byte counts and durations as short strings with Russian unit names, for status and
 * progress lines.
 */
namespace Wot082.Launcher.Core;

/// <summary>Short sizes and times for the status and progress lines.</summary>
public static class Units
{
    /// <summary>
    /// Bands are binary, so 1536 bytes falls under 1 &lt;&lt; 20 and shows 1536 / 1024 = 1.5 КБ.
    /// </summary>
    public static string Bytes(long n) => n switch
    {
        < 1L << 10 => $"{n} Б",
        < 1L << 20 => $"{n / 1024.0:0.#} КБ",
        < 1L << 30 => $"{n / (double)(1L << 20):0.#} МБ",
        _ => $"{n / (double)(1L << 30):0.##} ГБ",
    };

    /// <summary>
    /// Under a minute, seconds round up, so 0.2 s shows 1 с, and negative spans show 0 с.
    /// </summary>
    public static string Time(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours} ч {t.Minutes} мин"
        : t.TotalMinutes >= 1 ? $"{t.Minutes} мин {t.Seconds} с"
        : $"{Math.Max(0, (int)Math.Ceiling(t.TotalSeconds))} с";
}
