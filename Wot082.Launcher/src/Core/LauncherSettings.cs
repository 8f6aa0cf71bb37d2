using System.IO;
using System.Text.Json;
using Wot082.Patching;

namespace Wot082.Launcher.Core;

/// <summary>Platform build identity and defaults; the UserAgent carries the launcher build.</summary>
public static class PlatformInfo
{
    /// <summary>
    /// Taken from assembly metadata; 0 when the attribute is missing or not a number.
    /// </summary>
    public static int LauncherBuild { get; } =
        int.TryParse(typeof(PlatformInfo).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "LauncherBuild")?.Value, out int b) ? b : 0;

    /// <summary>Private application-support folder: launcher.json lives here.</summary>
    public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Wot082");

    /// <summary>Default homepage, used until the settings or "--site" point elsewhere.</summary>
    public const string DefaultSite = "https://server.example/";

    /// <summary>Home server, used until the site's server list loads.</summary>
    public static readonly GameServer DefaultServer = new("Home Server — WoT 0.8.2", "server.example:20014");

    /// <summary>Update channel for the mod itself — a separate, fast-moving build inside the site.</summary>
    public const string ModChannel = "mod";

    /// <summary>Update channel for the launcher build — a separate directory inside the site.</summary>
    public const string LauncherChannel = "launcher-win";

    /// <summary>An address as an absolute URI with trailing slash; one without a scheme gets "http://".</summary>
    public static Uri ToHttp(string address)
    {
        address = address.Trim().TrimEnd('/');
        if (!address.Contains("://")) address = "http://" + address;
        return new Uri(address + "/");
    }
}

/// <summary>Saved launcher settings (launcher.json in the app-data folder).</summary>
public sealed class LauncherSettings
{
    public string? ClientDir { get; set; }

    /// <summary>Homepage the launcher is pointed at.</summary>
    public string Site { get; set; } = PlatformInfo.DefaultSite;

    public static string? FileOverride { get; set; }
    /// <summary>
    /// An override, when set, replaces the app-data path for both loading and saving.
    /// </summary>
    private static string FilePath => FileOverride ?? Path.Combine(PlatformInfo.AppDataDir, "launcher.json");

    /// <summary>The landing page as an absolute URI with trailing slash, tolerant of sloppy input:
    /// "host" loads "http://host/".</summary>
    public Uri SiteUri => PlatformInfo.ToHttp(Site);

    /// <summary>Product-store root: "game/" is a folder under the site root.</summary>
    public Uri StoreUri => new(SiteUri, "game/");

    /// <summary>News feed on the site.</summary>
    public Uri NewsUri => new(SiteUri, "news.json");

    /// <summary>Game-server list, relayed by the website — the single source of truth for the servers
    /// every client offers, so adding one reaches installed clients on their next check.</summary>
    public Uri ServersUri => new(SiteUri, "servers.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath), LauncherJson.Default.LauncherSettings) ?? new LauncherSettings();
        }
        catch (Exception e) when (e is IOException or JsonException) { } // corrupt file — start fresh
        return new LauncherSettings();
    }

    public void Save()
        => AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, LauncherJson.Default.LauncherSettings));

    /// <summary>Command-line overrides, for pointing the launcher at another site:
    /// `--site URL`, `--client-dir PATH`.</summary>
    public void ApplyArgs(string[] args)
    {
        // Stops one before the end, so a flag given without a value at the end is ignored; ++i
        // skips the value it just read.
        for (int i = 0; i + 1 < args.Length; i++)
            switch (args[i])
            {
                case "--site": Site = args[++i]; break;
                // The path is taken as given, without checking; only ChangeClientDirAsync checks
                // and normalises it.
                case "--client-dir": ClientDir = args[++i]; break;
            }
    }
}
