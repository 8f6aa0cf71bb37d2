using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wot082.Launcher.Core;

namespace Wot082.Launcher;

/// Инструменты разработки, спрятанные за параметрами командной строки, которых
/// нет у обычного запуска: аргументы игры, автопрогон до конца и снимки окна.
/// Особенно о снимках: из оболочки нельзя увидеть настоящий рабочий стол, а
/// значит нельзя посмотреть лаунчер глазами — только отрисовкой окна в картинку.
internal static class DevRun
{
    public static void Attach(string[] args, GameController controller, MainWindow window)
    {
        // The argument list is split on '|', so a single game argument cannot contain that
        // character; empty pieces from "||" are dropped.
        var game = Arg(args, "--game-args");
        if (game != null)
            controller.ExtraGameArgs = game.Split('|', StringSplitOptions.RemoveEmptyEntries);

        var shots = Arg(args, "--dev-shots");
        if (shots != null)
            window.Loaded += (_, _) =>
            {
                foreach (var shot in shots.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    // An entry with no colon, or a colon first, or an unparsable delay is skipped
                    // silently; the delay uses a dot decimal separator whatever the system
                    // culture.
                    var p = shot.IndexOf(':');
                    if (p <= 0 || !double.TryParse(shot.Substring(0, p),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                        continue;
                    // The path keeps everything after the first colon, so a drive letter such as
                    // "2:C:\x.png" survives intact.
                    var path = shot.Substring(p + 1);
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                    // Each timer stops itself on the first tick, so every entry gives exactly one
                    // snapshot.
                    timer.Tick += (_, _) => { timer.Stop(); Shot(window, path); };
                    timer.Start();
                }
            };

        // --dev-autoplay: начальный сценарий главной кнопки (установка или
        // обновление, затем игра) без просмотра глазами. Сначала дожидается
        // шага запуска окна, а не перебивает его.
        if (args.Contains("--dev-autoplay"))
            window.Loaded += async (_, _) =>
            {
                while (window.StartTask == null) await Task.Delay(50);
                // Rethrows any failure of the start step here, and then the autoplay chain stops.
                await window.StartTask;
                if (controller.State.Action is MainAction.Install or MainAction.Update)
                    await controller.InstallOrUpdateAsync();
                if (controller.State.Action == MainAction.Play)
                    await controller.PlayAsync(allowOutdated: false);
            };
    }

    /// Снимок окна в png, отрисовкой в растр. Берётся контент окна целиком:
    /// сам фон окна прозрачный, и без этого на скриншоте была бы пустота.
    public static void Shot(Window window, string path)
    {
        // Rendering the content rather than the window matters because the window background is
        // transparent; the cast fails if the content is not a FrameworkElement.
        var target = (FrameworkElement)window.Content;
        var dpi = VisualTreeHelper.GetDpi(target);
        // The pixel size follows the monitor scale: at 150 percent a 960x600 content gives a
        // 1440x900 bitmap.
        var bmp = new RenderTargetBitmap(
            (int)Math.Ceiling(target.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(target.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(target);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // GetDirectoryName of a full path is null only for a root, which this call does not
        // expect.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var f = File.Create(path);
        enc.Save(f);
    }

    private static string? Arg(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        // A key given as the last argument, with no value after it, counts as absent.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
