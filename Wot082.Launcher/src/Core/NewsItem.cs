namespace Wot082.Launcher.Core;

/// Одна запись ленты новостей, как её отдаёт сайт.
public sealed class NewsItem
{
    public string Date { get; set; } = "";
    public string? Version { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}
