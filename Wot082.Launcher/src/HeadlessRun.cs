/*
 * Runs a semicolon-separated script of launcher steps against a GameController with no window, and
 * echoes every state change and news load to the console and an optional log file. Run opens the
 * log and drives RunScript synchronously. It maps the outcome to an exit code: 0, 1 when the last
 * reported state was an error, or 3 on any exception. RunScript records relaunch arguments for
 * SelfUpdater, loads settings, then executes the steps in order, tagging each logged line with the
 * current step. A launcher self-update during start ends the script early.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Wot082.Launcher.Core;

namespace Wot082.Launcher;

/// Запуск без окна: ровно те же шаги, что делает главная кнопка, с журналом в
/// файл и в консоль. Для разработки конца цепочки — обновление файлов и запуск
/// игры — без глаз: выполнить сценарий и прочитать, что вышло.
/// Сценарий: start;refresh;install;verify;play;wait:8;close-game.
/// "damage:относительный-путь" портит файл ровно посередине, чтобы проверить
/// ремонт; путь берётся от папки клиента.
internal static class HeadlessRun
{
    public static int Run(string[] args)
    {
        StreamWriter? log = null;
        // say writes to the console and, once the file below is opened, to the log. With
        // --after-update the log is appended instead of truncated, so a relaunched copy continues
        // the same file; AutoFlush puts each line on disk immediately.
        void say(string line) { Console.WriteLine(line); log?.WriteLine(line); }
        { var p = Arg(args, "--log"); if (p != null) { log = new StreamWriter(new FileStream(p,
            args.Contains("--after-update") ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            { AutoFlush = true }; } }
        // Without a value after --headless the script is just start. GetResult rethrows the
        // original exception, which is logged and turned into exit code 3.
        try { return RunScript(args, Arg(args, "--headless") ?? "start", say).GetAwaiter().GetResult(); }
        catch (Exception e) { say("headless: " + e); return 3; }
        finally { log?.Dispose(); }
    }

    private static async Task<int> RunScript(string[] args, string script, Action<string> say)
    {
        // The relaunch arguments drop every --after-update and the item right after it:
        // [--headless, start, --after-update, x] becomes [--headless, start].
        SelfUpdater.HeadlessRelaunchArgs = args
            .Where((a, i) => a != "--after-update" && (i == 0 || args[i - 1] != "--after-update")).ToArray();
        var settings = LauncherSettings.Load();
        settings.ApplyArgs(args);
        // No dispatcher callback is passed here, unlike the windowed start; the using disposes the
        // controller on every return path, including the early return after a self-update.
        using var controller = new GameController(settings, null);
        var step = "";
        var error = false;
        controller.StateChanged += s =>
        {
            say($"[{step}] {s.Action} | {s.Status}" +
                (s.Progress is double p ? " | " + p.ToString("P0", CultureInfo.InvariantCulture) + " " + s.ProgressDetail : ""));
            // Only the last state counts: a later non-error state clears an earlier error, and the
            // final value decides exit code 1.
            error = s.StatusIsError;
        };
        controller.NewsLoaded += items => say($"[{step}] новостей: {items.Count}" +
            (items.Count > 0 ? ", первая: " + items[0].Title : ""));
        // Steps are trimmed and empty ones dropped, so "start; ;play" runs two steps.
        foreach (var raw in script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // step is read by the event handlers above, so each logged line names the step that
            // caused it.
            step = raw;
            switch (raw)
            {
                case "start":
                    await controller.StartAsync();
                    // Лаунчер обновился: эта копия отдала право новой, и сценарий
                    // с его проверками не её. Иначе одна команда сначала пробегает
                    // сценарий, закрывает свежеустановленный лаунчер, и ещё
                    // вылетает об это запущенное приложение.
                    if (controller.RestartPending)
                    {
                        say("лаунчер обновился, сценарий продолжит новая копия");
                        return 0;
                    }
                    say($"[{step}] клиент: {settings.ClientDir ?? "—"}; {controller.State.Installed}; " +
                        $"на сайте: {controller.State.Available}; сервер: {controller.State.ServerLine}");
                    break;
                case "refresh": await controller.RefreshAsync(); break;
                case "install": await controller.InstallOrUpdateAsync(); break;
                case "verify": await controller.VerifyAsync(); break;
                case "play": await controller.PlayAsync(allowOutdated: false);
                    say($"[{step}] игра: " + (controller.Game is { } g ? "pid " + g.Id : "не запущена")); break;
                case "close-game":
                    // Only a still-running game is closed: first a request to close its main
                    // window, then a forced kill if it has not exited within 10 seconds. Otherwise
                    // nothing is logged.
                    if (controller.Game is { HasExited: false } game)
                    {
                        game.CloseMainWindow();
                        if (!game.WaitForExit(10000)) game.Kill();
                        say($"[{step}] игра закрыта");
                    }
                    break;
                // wait:N takes seconds with an invariant decimal point, e.g. wait:1.5, and a
                // malformed number throws. Any unrecognised step also throws, which Run reports as
                // exit code 3.
                default:
                    if (raw.StartsWith("wait:"))
                        await Task.Delay(TimeSpan.FromSeconds(
                            double.Parse(raw.Substring(5), CultureInfo.InvariantCulture)));
                    else if (raw.StartsWith("damage:"))
                    {
                        // Порча посередине: с половины длины пишется до 4 КБ
                        // нулей, а время изменения файла остаётся прежним.
                        var rel = raw.Substring(7);
                        var local = Wot082.Patching.PathSafety.ToLocal(settings.ClientDir!, rel);
                        var before = File.GetLastWriteTimeUtc(local);
                        using (var f = new FileStream(local, FileMode.Open))
                        {
                            // For a 10000-byte file this overwrites bytes 5000–9095; for a
                            // 6000-byte file, the last 3000 bytes; an empty file gets nothing
                            // written.
                            f.Position = f.Length / 2;
                            f.Write(new byte[Math.Min(4096, (int)(f.Length - f.Position))]);
                        }
                        File.SetLastWriteTimeUtc(local, before);
                    }
                    else throw new ArgumentException("неизвестный шаг " + raw);
                    break;
            }
        }
        return error ? 1 : 0;
    }

    private static string? Arg(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
