using System.Net.Http;

namespace Wot082.Launcher.Core;

/// <summary>servers.json on the site: {"servers":[{"name":…,"address":"host:port"}]}.</summary>
public sealed class ServerList
{
    public List<GameServer> Servers { get; set; } = [];

    /// <summary>A non-success answer throws <see cref="HttpRequestException"/>.</summary>
    public static async Task<List<GameServer>> FetchAsync(HttpClient http, Uri uri)
        => (await LauncherJson.GetAsync(http, uri, LauncherJson.Default.ServerList))?.Servers ?? [];
}
