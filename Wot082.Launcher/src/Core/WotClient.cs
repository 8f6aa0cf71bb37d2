using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Wot082.Patching;

namespace Wot082.Launcher.Core;

/// <summary>The game client folder: its check, its version and the server list in its settings.</summary>
public static class WotClient
{
    public enum ConfigChange { None, Created, Added }

    public readonly record struct ServersResult(ConfigChange Change);

    /// <summary>Null when <paramref name="dir"/> is a client folder, else the reason it is not.</summary>
    public static string? Check(string dir)
        => !Directory.Exists(dir) ? "папка не найдена"
            : !File.Exists(Path.Combine(dir, "WorldOfTanks.exe")) ? "в ней нет WorldOfTanks.exe"
            : !File.Exists(Path.Combine(dir, "version.xml")) ? "в ней нет version.xml"
            : null;

    /// <summary>The launcher's folder or its parent, whichever is a client folder first.</summary>
    public static string? FindNear(string baseDir)
    {
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
        return new[] { dir, Path.GetDirectoryName(dir) }
            .FirstOrDefault(d => d is not null && Check(d) is null);
    }

    /// <summary>The text of version.xml's &lt;version&gt;, or null.</summary>
    public static string? ReadVersion(string dir)
    {
        try { return XDocument.Load(Path.Combine(dir, "version.xml")).Descendants("version").FirstOrDefault()?.Value.Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException) { return null; }
    }

    /// <summary>A stray x.py beside an installed x.pyc would be loaded instead of it: deletes each
    /// one that the manifest does not list.</summary>
    public static void RemoveShadowSources(string dir, Manifest manifest)
    {
        var listed = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.Files)
            if (f.Path.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase) && !listed.Contains(f.Path[..^1]))
                File.Delete(PathSafety.ToLocal(dir, f.Path[..^1]));
    }

    /// <summary>Puts every server of the list into offhangar_user/config.json's "servers", keeping
    /// all else in the file.</summary>
    public static ServersResult EnsureServers(string clientDir, List<GameServer> servers)
    {
        var path = Path.Combine(clientDir, "offhangar_user", "config.json");
        var change = File.Exists(path) ? ConfigChange.None : ConfigChange.Created;
        JsonObject config;
        try { config = change == ConfigChange.Created ? [] : JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { throw new InvalidDataException(path + " — не объект JSON"); }
        if (config["servers"] is not JsonArray list)
        {
            if (config["servers"] is not null) throw new InvalidDataException(path + ": \"servers\" — не список");
            config["servers"] = list = [];
        }
        foreach (var s in servers)
            if (!list.Any(n => n is JsonObject o && o["address"] is JsonValue v && v.TryGetValue(out string? a) && a == s.Address))
            {
                list.Add(new JsonObject { ["name"] = s.Name, ["address"] = s.Address });
                if (change == ConfigChange.None) change = ConfigChange.Added;
            }
        if (change != ConfigChange.None)
            AtomicFile.WriteAllText(path, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return new ServersResult(change);
    }
}
