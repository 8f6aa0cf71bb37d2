/*
 * Fetches the site's news feed and returns its items, or an empty list when the parsed feed or its
 * item list is null.
 */
using System.Net.Http;

namespace Wot082.Launcher.Core;

/// <summary>news.json on the site: {"items":[{"date":…,"version":…,"title":…,"text":…}]}.</summary>
public sealed class NewsFeed
{
    public List<NewsItem> Items { get; set; } = [];

    public static async Task<List<NewsItem>> FetchAsync(HttpClient http, Uri uri)
        => (await LauncherJson.GetAsync(http, uri, LauncherJson.Default.NewsFeed))?.Items ?? [];
}
