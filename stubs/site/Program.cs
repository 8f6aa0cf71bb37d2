// Stand-in for the mod site, a server this repository does not hold: it publishes a folder of mod
// files as a store (Brotli-packed FastCdc chunks and a manifest) and serves a site folder over
// HTTP on 127.0.0.1, with an optional TCP port that answers the launcher's game-server probe.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Wot082.Patching;

namespace Wot082.Stubs.Site;

public static class SiteStub
{
    public static int Main(string[] args)
    {
        string? Opt(string key) => Array.IndexOf(args, key) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        switch (args.FirstOrDefault())
        {
            case "publish" when args.Length >= 3:
                var m = Publish(args[1], args[2], Opt("--channel") ?? "mod", int.Parse(Opt("--build") ?? "1"),
                    int.Parse(Opt("--protocol") ?? "1"), Opt("--version"), Opt("--launch"));
                Console.WriteLine($"{m.Channel}: build {m.Build}, {m.Files.Count} files, {m.TotalSize} bytes");
                return 0;
            case "serve" when args.Length >= 2 && Opt("--port") is { } port:
                using (var stop = new CancellationTokenSource())
                {
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
                    var gamePort = Opt("--game-port");
                    Console.WriteLine($"http://127.0.0.1:{port}/ serves {Path.GetFullPath(args[1])}" + (gamePort is null ? "" : $"; game port {gamePort}"));
                    Serve(args[1], int.Parse(port), gamePort is null ? null : int.Parse(gamePort), stop.Token).GetAwaiter().GetResult();
                }
                return 0;
            default:
                Console.Error.WriteLine("usage: publish SRC SITE --channel C --build N --protocol P [--version V] [--launch REL]\n"
                    + "       serve SITE --port N [--game-port M]");
                return 2;
        }
    }

    /// <summary>Splits every file under <paramref name="src"/>, stores each new chunk packed in
    /// SITE/game/chunks/SHA and writes SITE/game/CHANNEL/manifest.json.</summary>
    public static Manifest Publish(string src, string site, string channel, int build, int protocol, string? version = null, string? launch = null)
    {
        var chunks = Path.Combine(site, "game", "chunks");
        Directory.CreateDirectory(chunks);
        var manifest = new Manifest
        {
            Build = build, Protocol = protocol, Version = version!, Channel = channel, Launch = launch, Date = DateTimeOffset.UtcNow,
        };
        foreach (var path in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var file = new ManifestFile
            {
                Path = Path.GetRelativePath(src, path).Replace(Path.DirectorySeparatorChar, '/'),
                Exec = !OperatingSystem.IsWindows() && (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0,
            };
            var pieces = FastCdc.SplitFile(path, out var sha, (piece, data) =>
            {
                var packed = Path.Combine(chunks, piece.Sha);
                if (File.Exists(packed)) return;
                var buffer = new byte[BrotliEncoder.GetMaxCompressedLength(data.Length)];
                BrotliEncoder.TryCompress(data, buffer, out int written, 9, 22);
                AtomicFile.WriteAllBytes(packed, buffer[..written]);
            });
            file.Sha256 = sha;
            file.Size = pieces.Sum(p => (long)p.Length);
            file.Chunks = pieces.Select(p => new ManifestChunk { Sha = p.Sha, Size = p.Length, Packed = new FileInfo(Path.Combine(chunks, p.Sha)).Length }).ToList();
            manifest.Files.Add(file);
        }
        manifest.Validate();
        manifest.Save(Path.Combine(site, "game", channel, "manifest.json"));
        return manifest;
    }

    /// <summary>Serves the files under <paramref name="site"/> on 127.0.0.1 until stopped (404 when
    /// absent); with <paramref name="gamePort"/>, accepts TCP connections there as the game server.</summary>
    public static async Task Serve(string site, int port, int? gamePort, CancellationToken stop)
    {
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var game = gamePort is { } g ? new TcpListener(IPAddress.Loopback, g) : null;
        game?.Start();
        using var stopping = stop.Register(() => { http.Stop(); game?.Stop(); });
        if (game is not null) _ = AcceptGameAsync(game, stop);
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await http.GetContextAsync(); }
            catch (Exception) when (stop.IsCancellationRequested) { break; }
            _ = Task.Run(() => Answer(site, context));
        }
    }

    private static void Answer(string site, HttpListenerContext context)
    {
        using var response = context.Response;
        var rel = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
        var path = PathSafety.IsSafeRelative(rel) ? PathSafety.ToLocal(site, rel) : null;
        if (path is null || !File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }
        try
        {
            var data = File.ReadAllBytes(path);
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data);
        }
        catch (HttpListenerException) { } // the launcher went away mid-answer
    }

    private static async Task AcceptGameAsync(TcpListener game, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try { (await game.AcceptTcpClientAsync(stop)).Dispose(); }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
        }
    }
}
