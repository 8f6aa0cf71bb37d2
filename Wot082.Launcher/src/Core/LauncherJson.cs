/*
 * Declares a source-generated System.Text.Json context for the news feed, server list and settings
 * types, writing camelCase indented JSON without nulls and reading property names
 * case-insensitively; GetAsync downloads a body and parses it with one of these type infos.
 */
namespace Wot082.Launcher.Core;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = true, PropertyNameCaseInsensitive = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(NewsFeed))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ServerList))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LauncherSettings))]
internal partial class LauncherJson : System.Text.Json.Serialization.JsonSerializerContext
{
    /// <summary>A site file, bounded like the manifest fetch (15 seconds), since the shared client
    /// has no timeout of its own.</summary>
    internal static async Task<T?> GetAsync<T>(System.Net.Http.HttpClient http, Uri uri, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
    {
        // If the timer fires, the pending request is cancelled and the await throws instead of
        // returning null.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // The whole body is read as a string before parsing, and a JSON null body yields null.
        return System.Text.Json.JsonSerializer.Deserialize(await http.GetStringAsync(uri, cts.Token), type);
    }
}
