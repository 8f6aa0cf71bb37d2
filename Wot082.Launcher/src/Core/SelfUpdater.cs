using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Wot082.Patching;

namespace Wot082.Launcher.Core;

/// <summary>
/// Автообновление лаунчера: тот же манифест (target='launcher-win') и та же дельта-доставка,
/// что и у клиента. Замена бежавшего процесса на Windows возможна — файлы переименовываются.
/// </summary>
public sealed class SelfUpdater
{
    private readonly HttpClient _http;
    private readonly Uri _store;

    public SelfUpdater(HttpClient http, Uri store) { _http = http; _store = store; }

    /// <summary>
    /// Аргументы, с которыми перезапускать себя после обновления.
    /// WPF-лаунчер перезапускается бескомандным GUI (пусто), Headless — тем же `--headless`.
    /// </summary>
    public static string[]? HeadlessRelaunchArgs { get; set; }

    /// <summary>Файл работающего лаунчера или null, если это не сборка лаунчера (внутри редактора).</summary>
    public static string? Target => PlatformInfo.LauncherBuild > 0 ? Environment.ProcessPath : null;

    /// <summary>Манифест с новым лаунчером, если он есть.</summary>
    public async Task<Manifest?> CheckAsync(CancellationToken ct)
    {
        if (Target is null) return null;
        var inst = new Installer(_http, _store, Path.GetTempPath());
        var manifest = await inst.FetchManifestAsync(PlatformInfo.LauncherChannel, ct).ConfigureAwait(false);
        // Only a strictly higher build counts as an update; an equal or older one returns null.
        return manifest.Build > PlatformInfo.LauncherBuild ? manifest : null;
    }

    /// <summary>Скачивает новый лаунчер рядом, подменяет себя и перезапускается.</summary>
    public async Task<bool> ApplyAsync(Manifest remote, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var target = Target ?? throw new InvalidOperationException("лаунчер запущен не из сборки");
        var parent = Path.GetDirectoryName(target)!;
        var name = Path.GetFileName(target);
        // Staging folder sits beside the exe, on the same volume, so the later File.Move is a
        // rename rather than a copy; a leftover folder from an interrupted run is wiped first.
        var stage = Path.Combine(parent, "." + name + ".update");
        if (Directory.Exists(stage)) Directory.Delete(stage, true);

        var installer = new Installer(_http, _store, stage, new Installer.Options
        {
            // seed = работающий exe
            SeedFiles = new[] { target },
            ClearQuarantine = false,
        });
        await installer.UpdateAsync(remote, progress: progress, ct: ct).ConfigureAwait(false);
        Directory.Delete(installer.StateDir, true); // лаунчеру staging/-состояние не нужно
        var newExe = Path.Combine(stage, remote.Launch ?? name);

        var old = target + ".old";
        // The running exe is renamed rather than deleted, since Windows allows renaming an
        // executing file but not overwriting it; the new build then takes the original path.
        File.Move(target, old, overwrite: true);
        try { File.Move(newExe, target); }
        catch { File.Move(old, target); throw; }

        Directory.Delete(stage, true);

        // The new process receives the old file's path after "--after-update" so it can delete it
        // once this process exits.
        var psi = new ProcessStartInfo(target, (HeadlessRelaunchArgs ?? Array.Empty<string>()).Concat(new[] { "--after-update", old }))
        {
            UseShellExecute = false,
            WorkingDirectory = parent,
        };
        Process.Start(psi);
        return true; // вызывающий обязан закрыть себя
    }

    /// <summary>Убирает <c>*.old</c>, оставленный предыдущим обновлением (после старта).</summary>
    public static void CleanupAfterUpdate(string[] args)
    {
        var i = Array.IndexOf(args, "--after-update");
        if (i < 0 || i + 1 >= args.Length) return;
        var old = args[i + 1];
        // Only a path ending in ".exe.old" is deleted, so a stray argument cannot remove an
        // arbitrary file.
        if (!old.EndsWith(".exe.old", StringComparison.OrdinalIgnoreCase)) return;
        _ = Task.Run(async () =>
        {
            // Up to 20 attempts 500 ms apart, about 10 s, while the previous process may still
            // hold the file.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try { if (File.Exists(old)) File.Delete(old); break; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { await Task.Delay(500).ConfigureAwait(false); }
            }
        });
    }
}
