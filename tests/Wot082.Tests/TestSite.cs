/*
 * Builds a throwaway site for one test: a temporary root holds the site files served by the site
 * stub, the source folders of each published build, copies of the client stub and the launcher's
 * settings file. The constructor writes news and server lists, starts the stub in the background
 * and redirects LauncherSettings to the file under the root; Dispose stops the stub, undoes the
 * redirect and deletes the root.
 */
using System.Net;
using System.Net.Sockets;
using Wot082.Launcher.Core;
using Wot082.Patching;
using Wot082.Stubs.Site;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wot082.Tests;

/// <summary>A temporary folder holding a site served by stubs/site, the sources it publishes and
/// copies of stubs/client; the launcher's settings file is kept there too.</summary>
public sealed class TestSite : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    public TestSite(bool gameUp = true)
    {
        // Property initializers run before this body, so Root, Port and GamePort already hold
        // their values here.
        Directory.CreateDirectory(SiteDir);
        File.WriteAllText(Path.Combine(SiteDir, "news.json"), """{"items":[{"date":"2026-12-01","title":"Открытие","text":"Сервер открыт."}]}""");
        File.WriteAllText(Path.Combine(SiteDir, "servers.json"), $$"""{"servers":[{"name":"Тест","address":"127.0.0.1:{{GamePort}}"}]}""");
        // Not awaited: the stub runs until Dispose cancels the token.
        _ = SiteStub.Serve(SiteDir, Port, gameUp ? GamePort : null, _stop.Token);
        LauncherSettings.FileOverride = SettingsFile;
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("wot082-").FullName;
    public int Port { get; } = FreePort();
    public int GamePort { get; } = FreePort();
    public string SiteDir => Path.Combine(Root, "site");
    public string Url => $"http://127.0.0.1:{Port}/";
    public Uri Store => new(Url + "game/");
    public string SettingsFile => Path.Combine(Root, "launcher.json");
    public HttpClient Http { get; } = new();

    public static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        // for the caller to use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static byte[] Bytes(int length, int seed)
    {
        var data = new byte[length];
        // A fixed seed gives the same bytes on every run, so tests can compare downloaded files
        // with Bytes output.
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>Publishes the given files as a build of the mod channel.</summary>
    public Manifest Publish(int build, int protocol, params (string Path, byte[] Data)[] files)
    {
        var src = Path.Combine(Root, "src", build.ToString());
        foreach (var (rel, data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, rel))!);
            File.WriteAllBytes(Path.Combine(src, rel), data);
            // Executable permission is set on scripts so a published launch target can run on
            // Unix.
            if (rel.EndsWith(".sh") && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(Path.Combine(src, rel), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        return SiteStub.Publish(src, SiteDir, PlatformInfo.ModChannel, build, protocol);
    }

    public string ChunkOnStore(string sha) => Path.Combine(SiteDir, "game", "chunks", sha);

    /// <summary>A copy of stubs/client.</summary>
    public string Client()
    {
        var from = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(from, "Wot082.slnx"))) from = Path.GetDirectoryName(from)!;
        // A random six-character suffix lets one site hold several independent client copies.
        var dir = Directory.CreateDirectory(Path.Combine(Root, "client" + Guid.NewGuid().ToString("N")[..6])).FullName;
        foreach (var f in Directory.GetFiles(Path.Combine(from, "stubs", "client")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return dir;
    }

    public void Dispose()
    {
        _stop.Cancel();
        Http.Dispose();
        LauncherSettings.FileOverride = null;
        // A failed delete is ignored so cleanup never fails the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Reports straight into a callback, on the reporting thread.</summary>
public sealed class Callback<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
