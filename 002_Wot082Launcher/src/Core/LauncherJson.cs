namespace Wot082.Launcher.Core;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = true, PropertyNameCaseInsensitive = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(NewsFeed))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ServerList))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LauncherSettings))]
internal partial class LauncherJson : System.Text.Json.Serialization.JsonSerializerContext
{
}
