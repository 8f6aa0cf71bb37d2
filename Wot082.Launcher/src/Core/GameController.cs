/*
 * Runs the launcher's startup sequence in order: it adopts a client folder found beside the
 * launcher, loads news, checks for a newer launcher build and then refreshes. After startup it
 * handles install, verify, cancel and play requests. Every visible change goes through Set, which
 * stores a new immutable ViewState snapshot and posts StateChanged. Compose derives the main
 * button and status from the installer, the remote manifest, the server probe and the running
 * game. At most one install or verify runs at a time, guarded by _work. The shared HttpClient has
 * no overall timeout, so the bounded calls bring their own 15-second tokens.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Wot082.Patching;

namespace Wot082.Launcher.Core;

/// <summary>Launcher state and flow: keeps the game current against the mod server, plays it.
/// Framework-agnostic — <see cref="StateChanged"/>/<see cref="NewsLoaded"/>/<see cref="RestartRequested"/>
/// are raised through <c>post</c> on the UI thread (dispatcher/main queue), so platform code
/// in the shells stays a pure renderer.</summary>
public sealed class GameController : IDisposable
{
    /// <summary>
    /// The infinite timeout lets long downloads finish; only the manifest and self-update checks
    /// are bounded, through their own cancellation tokens.
    /// </summary>
    private readonly HttpClient _http = new()
    { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Action<Action>? _post; // null — deliver inline (tests)
    private List<GameServer> _servers = [PlatformInfo.DefaultServer]; // bootstrap default; RefreshAsync loads the site list

    /// <summary>
    /// Non-null exactly while RunInstallAsync is running; it is both the re-entry guard and the
    /// source of IsWorking.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Together with _remoteError this holds the last manifest fetch result: a manifest on success,
    /// or null plus the reason text on failure.
    /// </summary>
    private Manifest? _remote;
    private string? _remoteError;
    /// <summary>
    /// Null until the first probe completes, which Compose shows as a dash.
    /// </summary>
    private bool? _serverUp;
    /// <summary>
    /// Assigned by PlayAsync and cleared by WatchGameAsync once the process exits.
    /// </summary>
    private Process? _game;
    private ViewState _state = new();

    public LauncherSettings Settings { get; }
    public Installer? Installer { get; private set; }
    public string? ClientError { get; private set; }
    public event Action<ViewState>? StateChanged;
    public event Action<List<NewsItem>>? NewsLoaded;
    public event Action? RestartRequested;

    /// <summary>Extra arguments passed to the game on launch.</summary>
    public string[] ExtraGameArgs { get; set; } = [];
    public ViewState State => _state;
    /// <summary>A fresh launcher build was downloaded — the shell restarts into it now.</summary>
    public bool RestartPending { get; private set; }
    /// <summary>The game process started by this launcher, while it runs.</summary>
    public Process? Game => _game;

    public GameController(LauncherSettings settings, Action<Action>? post = null)
    {
        Settings = settings;
        _post = post;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Wot082Launcher/{PlatformInfo.LauncherBuild}");
        ResetInstaller();
    }

    /// <summary>
    /// Recomputes the client check and the Installer together. An Installer exists only when a
    /// folder is set and WotClient.Check returns no error, so a non-null Installer implies a valid
    /// ClientDir. It must run after every ClientDir or Site change, because the Installer captures
    /// both the store URI and the folder.
    /// </summary>
    private void ResetInstaller()
    {
        ClientError = Settings.ClientDir is { } dir ? WotClient.Check(dir) : null;
        Installer = Settings.ClientDir is { } d && ClientError is null ? new Installer(_http, Settings.StoreUri, d) : null;
    }

    /// <summary>
    /// The snapshot is stored before posting, so State reads the new value at once even if the
    /// handler runs later; the handler gets its own captured s rather than whatever _state holds by
    /// then.
    /// </summary>
    private void Set(ViewState s)
    {
        _state = s;
        Post(() => StateChanged?.Invoke(s));
    }

    private void Post(Action a)
    {
        // Without a post delegate, handlers run synchronously on the caller's thread.
        if (_post is not null) _post(a); else a();
    }

    /// <summary>Launcher start: client auto-detected next to the launcher (first run), then the
    /// self-update check, then the first refresh.</summary>
    public async Task StartAsync()
    {
        // Auto-detection only happens while no folder is saved; the found folder is persisted and
        // the Installer rebuilt before the refresh uses it.
        if (Settings.ClientDir is null && WotClient.FindNear(AppContext.BaseDirectory) is { } near)
        {
            Settings.ClientDir = near;
            Settings.Save();
            ResetInstaller();
        }
        // News loads in parallel and is not awaited; LoadNewsAsync catches its own network and
        // parse failures.
        _ = LoadNewsAsync();
        // A freshly installed launcher build means the shell restarts, so the refresh is skipped.
        if (await TrySelfUpdateAsync()) return;
        await RefreshAsync();
    }

    private async Task LoadNewsAsync()
    {
        try
        {
            var items = await NewsFeed.FetchAsync(_http, Settings.NewsUri);
            Post(() => NewsLoaded?.Invoke(items));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or UriFormatException)
        {
            // flavor content — the launcher works fine without it
            Post(() => NewsLoaded?.Invoke([new NewsItem
            {
                // The placeholder item makes NewsLoaded fire on the listed failures too, so the
                // shell always receives a list.
                Title = "Новости недоступны",
                Text = "Нет связи с сайтом — новости появятся, когда он ответит.",
            }]));
        }
    }

    /// <summary>Returns true when a fresh launcher build was downloaded: the launcher updates
    /// itself before anything else.</summary>
    private async Task<bool> TrySelfUpdateAsync()
    {
        try
        {
            var self = new SelfUpdater(_http, Settings.StoreUri);
            // The check is bounded like the manifest fetch; the download after it runs unbounded.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var remote = await self.CheckAsync(cts.Token);
            // A null result means no newer launcher build, and startup continues with the normal
            // refresh.
            if (remote is null) return false;

            // While the launcher build downloads, the view shows a busy state with no action
            // button.
            Set(_state with
            {
                Action = MainAction.None, ActionEnabled = false, Busy = true,
                Status = $"Обновление лаунчера до сборки {remote.Build}…", Progress = 0,
            });
            // If ApplyAsync returns false, control falls through to return false and StartAsync
            // goes on to refresh.
            if (await self.ApplyAsync(remote, MakeProgress("Обновление лаунчера"), CancellationToken.None))
            {
                // RestartPending is set before the event is posted, so a shell handling
                // RestartRequested already sees it true.
                RestartPending = true;
                Post(() => RestartRequested?.Invoke());
                return true;
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                              or UnauthorizedAccessException or TaskCanceledException
                              or System.Text.Json.JsonException or UriFormatException)
        {
            // Clears the progress state first. Only local file-system failures then show an error;
            // the other listed failures leave the status text as it was.
            Set(_state with { Busy = false, Progress = null, ProgressDetail = "" });
            if (e is IOException or UnauthorizedAccessException)
                Set(_state with { Status = "Не удалось обновить лаунчер: " + e.Message, StatusIsError = true });
            // network failures stay silent
        }
        return false;
    }

    /// <summary>Checks the mod channel and the server status, then composes the main view.</summary>
    public async Task RefreshAsync()
    {
        // Resetting the error flag, progress and detail here removes leftovers from an earlier
        // operation while the checks run.
        Set(_state with
        {
            Busy = true, ActionEnabled = false, Status = "Проверка обновлений…",
            StatusIsError = false, Progress = null, ProgressDetail = "",
        });

        // server list and probe are independent of the manifest — both in flight at once
        await Task.WhenAll(FetchRemoteAsync(), FetchServersAsync());

        // finish a mod update a previous run was killed mid-way through — local, cheap; a recovery
        // failure (locked file, no space) degrades to a status message
        try { Installer?.RecoverPending(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Compose still supplies the button and info lines; only the status is replaced. The
            // return skips the plain Compose below.
            Set(Compose() with { Status = "Не удалось завершить прошлое обновление: " + e.Message, StatusIsError = true });
            return;
        }
        Set(Compose());
    }

    private async Task FetchRemoteAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // the mod channel works without a client folder chosen yet — first install: only the site part is used
            var probe = Installer ?? new Installer(_http, Settings.StoreUri, Path.GetTempPath());
            _remote = await probe.FetchManifestAsync(PlatformInfo.ModChannel, cts.Token);
            _remoteError = null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidDataException
                              or System.Text.Json.JsonException or UriFormatException)
        {
            _remote = null;
            // An InvalidDataException keeps its own message for display; every other listed
            // failure becomes a generic no-connection text.
            _remoteError = e is InvalidDataException ? e.Message : "нет связи с сервером обновлений";
        }
    }

    private async Task FetchServersAsync()
    {
        try
        {
            var remote = await ServerList.FetchAsync(_http, Settings.ServersUri);
            // An empty list from the site is ignored, which keeps _servers[0] below always
            // present.
            if (remote.Count > 0) _servers = remote;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                              or System.Text.Json.JsonException or UriFormatException) { } // keep the default list

        // The probe still runs when the list fetch failed, against the default or previously
        // loaded list.
        _serverUp = await ServerProbe.IsUpAsync(_servers[0].Address); // the first — home — server drives the play button
    }

    /// <summary>
    /// Builds the view from scratch and picks the action in priority order: running game, no valid
    /// client, mod not installed, different remote build, otherwise play. For example, with a valid
    /// client, installed build 40 and remote build 41 of the same protocol, it returns Update with
    /// CanPlayOutdated set.
    /// </summary>
    private ViewState Compose()
    {
        var local = Installer?.Installed;
        var v = new ViewState
        {
            HasClient = Installer is not null,
            Client = Installer is null ? ClientError ?? "не выбран"
                : WotClient.ReadVersion(Settings.ClientDir!) ?? "0.8.2",
            Installed = local is null ? "не установлен" : $"{Label(local)} · для сервера v{local.Protocol}",
            Available = _remote is null ? _remoteError ?? "—"
                : $"{Label(_remote)} · для сервера v{_remote.Protocol} · {Units.Bytes(_remote.TotalSize)}",
            ServerLine = _serverUp is { } up ? $"{_servers[0].Name}: {(up ? "онлайн" : "не отвечает")}" : "—",
            ServerOk = _serverUp == true,
        };

        if (_game is { HasExited: false }) return v with { Action = MainAction.Running, ActionEnabled = false, Status = "Игра запущена." };
        if (Installer is null)
            return v with { Action = MainAction.ChooseClient,
                Status = ClientError is null
                    ? "Укажите папку с установленным World of Tanks 0.8.2 — там, где лежит WorldOfTanks.exe."
                    : $"Папка клиента не подходит: {ClientError}. Укажите папку World of Tanks 0.8.2.",
                StatusIsError = ClientError is not null };
        // The download estimate counts each chunk once by Sha and sums packed sizes. Two files
        // sharing a 10 MB chunk plus another 5 MB chunk therefore give 15 MB, not 25 MB.
        if (local is null)
            return _remote is null
                ? v with { Action = MainAction.Install, ActionEnabled = false,
                    Status = $"Не удалось получить мод: {_remoteError}.", StatusIsError = true }
                : v with { Action = MainAction.Install,
                    Status = $"Мод не установлен. Загрузка — около {Units.Bytes(_remote.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Sha).Sum(c => c.Packed))}." };
        // Only a build mismatch triggers Update. When the manifest is missing, the installed build
        // is still offered for play by the final return.
        if (_remote is not null && _remote.Build != local.Build)
        {
            bool sameProtocol = _remote.Protocol == local.Protocol;
            return v with
            {
                Action = MainAction.Update,
                CanPlayOutdated = sameProtocol, // older build still gets in
                Status = sameProtocol
                    ? $"Доступна сборка мода {_remote.Build}."
                    : $"Доступна сборка мода {_remote.Build}: без обновления сервер не пустит.",
            };
        }
        return v with
        {
            Action = MainAction.Play,
            Status = _remote is null ? "Нет связи с сервером обновлений — запуск установленной сборки." : "Игра готова.",
        };
    }

    /// <summary>
    /// Version "1.2" with build 41 gives "1.2 (сборка 41)"; without a version, only the build is
    /// shown.
    /// </summary>
    private static string Label(Manifest m)
        => m.Version is null ? $"сборка {m.Build}" : $"{m.Version} (сборка {m.Build})";

    /// <summary>Returns null when changed, else the reason it could not be.</summary>
    public async Task<string?> ChangeClientDirAsync(string dir)
    {
        // Validation comes before any save, so a rejected folder leaves the settings untouched.
        if (WotClient.Check(dir) is { } error) return error;
        // Storing the full path keeps later comparisons, such as GameRunningIn, independent of how
        // the folder was typed.
        Settings.ClientDir = Path.GetFullPath(dir);
        Settings.Save();
        ResetInstaller();
        await RefreshAsync();
        return null;
    }

    /// <summary>Point the launcher at another mod server ("--site"), then check it again.</summary>
    public async Task ChangeSiteAsync(string site)
    {
        Settings.Site = site;
        Settings.Save();
        // The Installer must be rebuilt because it holds the old store URI derived from Site.
        ResetInstaller();
        await RefreshAsync();
    }

    // ---- install / verify / cancel ----

    public Task InstallOrUpdateAsync() => RunInstallAsync(deep: false);
    /// <summary>
    /// The deep flag goes to PlanAsync and also chooses the title and the completion message.
    /// </summary>
    public Task VerifyAsync() => RunInstallAsync(deep: true);

    /// <summary>
    /// Does nothing when idle; a running RunInstallAsync sees the token and reports the stop.
    /// </summary>
    public void Cancel() => _work?.Cancel();

    /// <summary>Every running copy of WorldOfTanks.exe, by image name.</summary>
    private static Process[] GameProcesses()
        => Process.GetProcessesByName(Path.GetFileNameWithoutExtension("WorldOfTanks.exe"));

    /// <summary>Any World of Tanks running.</summary>
    private static bool GameRunning() => GameProcesses().Length > 0;

    /// <summary>A World of Tanks running out of <paramref name="dir"/>, or one whose path can't be read.</summary>
    private static bool GameRunningIn(string dir)
    {
        // Both sides go through GetFullPath and are compared case-insensitively, so relative or
        // differently cased paths still match.
        string target = Path.GetFullPath(Path.Combine(dir, "WorldOfTanks.exe"));
        foreach (var p in GameProcesses())
        {
            // Null means the path could not be read, which is treated as a match below.
            string? path = NativeProcess.ImagePath(p.Id);
            if (path is null || string.Equals(Path.GetFullPath(path), target, StringComparison.OrdinalIgnoreCase))
                return true; // couldn't tell — play safe, ask before touching
        }
        return false;
    }

    private async Task RunInstallAsync(bool deep)
    {
        // Silently ignored while work is running or without a valid client, so a repeated click
        // cannot start a second run.
        if (_work is not null || Installer is null) return;

        // Covers the process this launcher started and any game process whose image lives in the
        // install folder.
        if (_game is { HasExited: false } || GameRunningIn(Installer.InstallDir))
        {
            Set(_state with
            {
                Status = "Закройте игру перед обновлением мода.",
                StatusIsError = true
            });
            return;
        }

        // A single retry of the manifest fetch; if it fails again, Compose shows the stored
        // reason.
        if (_remote is null) await FetchRemoteAsync();
        if (_remote is null)
        {
            Set(Compose());
            return;
        }

        // _work is created only after every early return, so the finally block is the one place
        // that clears it.
        _work = new CancellationTokenSource();
        var ct = _work.Token;
        string title = deep ? "Проверка файлов" : Installer.Installed is null ? "Установка мода" : "Обновление мода";
        Set(_state with
        {
            Action = MainAction.Cancel, ActionEnabled = true, Busy = true,
            Status = title + "…", StatusIsError = false, Progress = 0, ProgressDetail = "",
        });

        try
        {
            var progress = MakeProgress(title);
            var plan = await Installer.PlanAsync(_remote, deep, progress, ct);
            // Even with nothing to change, RemoveShadowSources still runs against the manifest.
            if (plan.UpToDate)
            {
                WotClient.RemoveShadowSources(Installer.InstallDir, _remote);
                Set(Compose() with { Status = deep ? "Все файлы в порядке." : "Игра готова." });
                return;
            }
            await Installer.UpdateAsync(plan, progress, ct);
            WotClient.RemoveShadowSources(Installer.InstallDir, _remote);
            // The repaired-file count adds content changes and mode fixes, for example 3 changed
            // plus 1 mode fix reports 4.
            string done = deep
                ? $"Проверка завершена: исправлено файлов — {plan.Changed.Count + plan.FixMode.Count}."
                : $"Готово: мод, сборка {_remote.Build}.";
            Set(Compose() with { Status = done });
        }
        catch (OperationCanceledException)
        {
            // This also catches TaskCanceledException from downloads; the result is a non-error
            // status over a freshly composed view.
            Set(Compose() with { Status = "Остановлено. Скачанное сохранено — продолжим с того же места." });
        }
        catch (Exception e) when (e is IOException or HttpRequestException or InvalidDataException or UnauthorizedAccessException)
        {
            Set(Compose() with { Status = title + ": ошибка — " + e.Message, StatusIsError = true });
        }
        finally
        {
            // Clearing _work here turns IsWorking false and makes Cancel a no-op again, whatever
            // path the run took.
            _work.Dispose();
            _work = null;
        }
    }

    /// <summary>Phase / size / speed / ETA line under the bar.</summary>
    private IProgress<InstallProgress> MakeProgress(string title)
        => new Reporter(this, title);

    /// <summary>
    /// Turns each InstallProgress into a status line and a detail line and pushes them through the
    /// controller's Set, prefixed with the operation title it was created with.
    /// </summary>
    private sealed class Reporter : IProgress<InstallProgress>
    {
        private readonly GameController c;
        private readonly string title;
        public Reporter(GameController c, string title) { this.c = c; this.title = title; }

        public void Report(InstallProgress p)
        {
            // Any phase not listed, Done included, maps to the finished text.
            string phase = p.Phase switch
            {
                InstallPhase.Validate => "проверка файлов",
                InstallPhase.Download => "загрузка",
                InstallPhase.Rebuild => "сборка файлов",
                InstallPhase.Commit => "установка",
                InstallPhase.Verify => "проверка хешей",
                _ => "готово",
            };
            // The detail is empty on Done; a zero speed or a null Eta is shown as a dash.
            string detail = p.Phase == InstallPhase.Done ? "" :
                $"{Units.Bytes(p.Done)} из {Units.Bytes(p.Total)}  ·  "
                + $"{(p.BytesPerSecond > 0 ? Units.Bytes(p.BytesPerSecond) + "/с" : "— /с")}  ·  "
                + $"осталось {(p.Eta is { } e ? Units.Time(e) : "—")}";
            // Each report copies the latest _state, so the Action and Busy values set when the
            // operation began stay in place.
            c.Set(c._state with { Status = title + ": " + phase, StatusIsError = false, Progress = p.Fraction, ProgressDetail = detail });
        }
    }

    /// <summary>Brings the mod up to date if needed, writes the server list and starts the game.</summary>
    public async Task PlayAsync(bool allowOutdated = false)
    {
        if (Installer is null) return;
        // Update first when nothing is installed, or when the remote build differs and the caller
        // did not accept an outdated build of the same protocol. For example, installed 40, remote
        // 41, same protocol and allowOutdated true plays 40 as is.
        if (Installer.Installed is not { } installed
            || (_remote is { } r && r.Build != installed.Build && !(allowOutdated && r.Protocol == installed.Protocol)))
        {
            await InstallOrUpdateAsync();
            // Play only if the update produced the remote build; otherwise the status left by
            // RunInstallAsync stays on screen.
            if (Installer.Installed is not { } now || (_remote is not null && now.Build != _remote.Build))
                return;
        }
        // Matches any game process by image name, whatever folder it runs from.
        if (GameRunning())
        {
            Set(Compose() with
            {
                Status = "World of Tanks уже запущен — второй экземпляр клиент 0.8.2 не откроет.",
                StatusIsError = true
            });
            return;
        }

        string notes = "";
        try
        {
            // Writes the current server list into the client's config before launch; the reported
            // change adds a note to the status.
            var cfg = WotClient.EnsureServers(Settings.ClientDir!, _servers);
            if (cfg.Change != WotClient.ConfigChange.None)
                notes = cfg.Change == WotClient.ConfigChange.Created
                    ? " Создан offhangar_user/config.json со списком серверов."
                    : " Сервер добавлен в список входа.";
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Set(Compose() with
            {
                Status = "Не удалось вписать сервер в настройки мода: " + e.Message,
                StatusIsError = true
            });
            return; // don't launch blind
        }

        try
        {
            _game = StartGame();
            Set(Compose() with { Status = "Игра запущена." + notes });
            // The watcher is not awaited; it clears _game and recomposes the view when the game
            // exits.
            _ = WatchGameAsync(_game);
        }
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException)
        {
            Set(Compose() with { Status = "Не удалось запустить игру: " + e.Message, StatusIsError = true });
        }
    }

    private Process StartGame()
    {
        // Reached only through PlayAsync after an Installer check, and an Installer exists only
        // when ClientDir was set.
        string dir = Settings.ClientDir!;
        var psi = new ProcessStartInfo(Path.Combine(dir, "WorldOfTanks.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = dir,
        };
        // ArgumentList passes each argument separately, so spaces inside an argument stay intact.
        foreach (var a in ExtraGameArgs) psi.ArgumentList.Add(a);
        // A null from Process.Start becomes an InvalidOperationException, which PlayAsync catches
        // and reports.
        return Process.Start(psi) ?? throw new InvalidOperationException("игра не запустилась");
    }

    private async Task WatchGameAsync(Process p)
    {
        await p.WaitForExitAsync();
        _game = null;
        // Dispose is called only after exit, and _game has already been cleared.
        p.Dispose();
        Set(Compose() with { Status = "Игра закрыта." });
    }

    public bool IsWorking => _work is not null;

    /// <summary>
    /// Cancels running work and releases the HTTP client; a running game process is left alone.
    /// </summary>
    public void Dispose()
    {
        _work?.Cancel();
        _http.Dispose();
    }
}
