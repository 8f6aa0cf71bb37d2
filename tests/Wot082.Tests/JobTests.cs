/*
 * Drives the launcher's user-facing jobs end to end against a local site stub and a copied client
 * stub, asserting on the state GameController exposes after each call. Each test builds its own
 * TestSite, publishes a mod build, creates a controller through the same settings path the program
 * uses and then calls StartAsync before any other job. Game launch, cancellation, protocol changes
 * and the headless script runner are all checked through their observable effects: status text,
 * files on disk and the settings file.
 */
using Wot082.Launcher;
using Wot082.Launcher.Core;

namespace Wot082.Tests;

/// <summary>The launcher's jobs, through GameController as Program creates it and through HeadlessRun.</summary>
public class JobTests
{
    /// <summary>
    /// One 6 MiB file (6 &lt;&lt; 20 = 6,291,456 bytes, seeded with 20 so every run gets the same
    /// bytes) and one three-byte file; the large one gives the download size shown in the status
    /// and is big enough for a cancel to land mid-download.
    /// </summary>
    private static readonly (string, byte[])[] Mod = [("res_mods/0.8.2/big.bin", TestSite.Bytes(6 << 20, 20)), ("res_mods/0.8.2/a.pyc", [1, 2, 3])];

    /// <summary>
    /// Settings are loaded from the file TestSite points LauncherSettings at, then the caller's
    /// args are applied with the site URL appended and, only when a client path is given, a client
    /// folder argument.
    /// </summary>
    private static GameController Controller(TestSite site, string? client, params string[] args)
    {
        var settings = LauncherSettings.Load();
        settings.ApplyArgs([.. args, "--site", site.Url, .. client is null ? Array.Empty<string>() : ["--client-dir", client]]);
        return new GameController(settings, null);
    }

    /// <summary>
    /// Polls every 100 ms for at most 150 rounds, about 15 seconds, then asserts, so a condition
    /// that never comes true fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 150 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task StartWithoutClientAsksForTheFolderAndRefusesOneWithoutTheGame()
    {
        // With gameUp false the stub gets no game port, which is why the server line below reports
        // that the server does not answer.
        using var site = new TestSite(gameUp: false);
        site.Publish(1, 1, Mod);
        using var controller = Controller(site, null);
        await controller.StartAsync();
        Assert.Equal(MainAction.ChooseClient, controller.State.Action);
        Assert.StartsWith("Укажите папку", controller.State.Status);
        Assert.Equal("Тест: не отвечает", controller.State.ServerLine);

        var client = site.Client();
        // Removing the game executable from a fresh copy makes the folder invalid; the controller
        // must name the missing file and must not write a settings file for it.
        File.Delete(Path.Combine(client, "WorldOfTanks.exe"));
        Assert.Contains("WorldOfTanks.exe", await controller.ChangeClientDirAsync(client));
        Assert.False(File.Exists(site.SettingsFile));
        // A second, complete copy is accepted: null means no error, the action moves on to install
        // and the folder is persisted.
        Assert.Null(await controller.ChangeClientDirAsync(site.Client()));
        Assert.Equal(MainAction.Install, controller.State.Action);
        Assert.NotNull(LauncherSettings.Load().ClientDir);
    }

    [Fact]
    public async Task StartWithClientShowsNewsServerAndSizeThenChangeSiteRefreshes()
    {
        using var site = new TestSite();
        site.Publish(1, 1, Mod);
        using var controller = Controller(site, site.Client());
        List<NewsItem>? news = null;
        controller.NewsLoaded += items => news = items;
        await controller.StartAsync();
        Assert.Equal((MainAction.Install, true), (controller.State.Action, controller.State.ActionEnabled));
        // The size estimate comes from the 6 MiB file in Mod.
        Assert.Contains("Загрузка — около 6", controller.State.Status);
        Assert.Equal(("Тест: онлайн", true), (controller.State.ServerLine, controller.State.ServerOk));
        await Until(() => news is not null);
        Assert.Equal("Открытие", news![0].Title);

        // A freshly freed port with nothing listening stands in for a site that cannot be reached;
        // the new URL is still saved, and the action is disabled.
        var down = $"http://127.0.0.1:{TestSite.FreePort()}/";
        await controller.ChangeSiteAsync(down);
        Assert.Equal(down, LauncherSettings.Load().Site);
        Assert.Equal("Не удалось получить мод: нет связи с сервером обновлений.", controller.State.Status);
        Assert.False(controller.State.ActionEnabled);
    }

    [Fact]
    public async Task InstallThenUpdateOffersOutdatedPlayOnlyForTheSameProtocol()
    {
        using var site = new TestSite();
        site.Publish(1, 1, Mod);
        var client = site.Client();
        using var controller = Controller(site, client);
        await controller.StartAsync();
        await controller.InstallOrUpdateAsync();
        Assert.Equal("Готово: мод, сборка 1.", controller.State.Status);
        Assert.Equal(Mod[0].Item2, File.ReadAllBytes(Path.Combine(client, "res_mods", "0.8.2", "big.bin")));
        Assert.StartsWith("сборка 1", controller.State.Installed);

        // Build 2 keeps protocol 1, so the older install may still be played: PlayAsync with
        // allowOutdated leaves build 1 in place and starts the game.
        site.Publish(2, 1, Mod[1..]);
        await controller.RefreshAsync();
        Assert.Equal((MainAction.Update, true), (controller.State.Action, controller.State.CanPlayOutdated));
        await controller.PlayAsync(allowOutdated: true);
        Assert.Equal(1, controller.Installer!.Installed!.Build);
        Assert.NotNull(controller.Game);
        controller.Game!.Kill();
        await Until(() => controller.State.Status == "Игра закрыта.");

        // Build 3 changes the protocol to 2, so outdated play is refused and PlayAsync installs
        // first; the large file is absent from builds 2 and 3, so the update deletes it from the
        // client.
        site.Publish(3, 2, Mod[1..]);
        await controller.RefreshAsync();
        Assert.Equal((MainAction.Update, false), (controller.State.Action, controller.State.CanPlayOutdated));
        await controller.PlayAsync(allowOutdated: true);
        Assert.Equal(3, controller.Installer.Installed!.Build);
        Assert.False(File.Exists(Path.Combine(client, "res_mods", "0.8.2", "big.bin")));
        controller.Game!.Kill();
    }

    [Fact]
    public async Task CancelledInstallStopsAndTheNextOneFinishes()
    {
        using var site = new TestSite();
        site.Publish(1, 1, Mod);
        using var controller = Controller(site, site.Client());
        await controller.StartAsync();
        // Cancels as soon as a status ends with the download suffix, so the install is stopped
        // mid-download; the handler is removed before the retry so the second install runs to
        // completion.
        void cancel(ViewState s) { if (s.Status.EndsWith(": загрузка")) controller.Cancel(); }
        controller.StateChanged += cancel;
        await controller.InstallOrUpdateAsync();
        Assert.StartsWith("Остановлено.", controller.State.Status);
        Assert.Null(controller.Installer!.Installed);
        controller.StateChanged -= cancel;
        await controller.InstallOrUpdateAsync();
        Assert.Equal("Готово: мод, сборка 1.", controller.State.Status);
    }

    [Fact]
    public async Task PlayWritesTheServersAndStartsTheGameWithItsArguments()
    {
        using var site = new TestSite();
        site.Publish(1, 1, Mod);
        var client = site.Client();
        using var controller = Controller(site, client);
        // The second argument contains a space; the client stub writes its arguments joined by
        // spaces, so both words appear in the expected text.
        controller.ExtraGameArgs = ["-offline", "two words"];
        await controller.StartAsync();
        await controller.PlayAsync();
        Assert.Equal(MainAction.Running, controller.State.Action);
        Assert.Contains($"127.0.0.1:{site.GamePort}", File.ReadAllText(Path.Combine(client, "offhangar_user", "config.json")));
        var launched = Path.Combine(client, "launched.txt");
        await Until(() => File.Exists(launched) && File.ReadAllText(launched).Contains("cwd:"));
        Assert.Equal($"args: -offline two words\ncwd: {client}\n", File.ReadAllText(launched));
        controller.Game!.Kill();
        await Until(() => controller.State.Status == "Игра закрыта.");
        Assert.Equal(MainAction.Play, controller.State.Action);
    }

    [Fact]
    public async Task HeadlessRunsTheScenarioAndRepairsTheDamage()
    {
        using var site = new TestSite();
        site.Publish(1, 1, Mod);
        var log = Path.Combine(site.Root, "run.log");
        string[] args = ["--site", site.Url, "--client-dir", site.Client(), "--log", log, "--headless"];
        // The script is a semicolon-separated list of steps; each step logs its action and status,
        // and damage corrupts the large file so that verify has exactly one file to repair.
        Assert.Equal(0, HeadlessRun.Run([.. args, "start;install;damage:res_mods/0.8.2/big.bin;verify;play;close-game"]));
        var lines = await File.ReadAllLinesAsync(log);
        Assert.Contains("[install] Play | Готово: мод, сборка 1.", lines);
        Assert.Contains("[verify] Play | Проверка завершена: исправлено файлов — 1.", lines);
        Assert.Contains(lines, l => l.StartsWith("[play] игра: pid "));
        Assert.Contains("[close-game] игра закрыта", lines);
        // An unknown step makes the run end with exit code 3 instead of 0.
        Assert.Equal(3, HeadlessRun.Run([.. args, "start;fly"]));
    }
}
