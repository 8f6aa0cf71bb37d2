using System;
using System.IO;
using Wot082.Launcher.Core;

namespace Wot082.Launcher;

internal static class Program
{
    /// Аргументы управления: --game-args "-arg1|-arg2" примешивает аргументы к
    /// запуску игры; --dev-shots "SECONDS:path;SECONDS:path2" рендерит окно в
    /// картинку (из оболочки нет возможности увидеть настоящий рабочий стол);
    /// --dev-autoplay нажимает главную кнопку за пользователя (установка или
    /// обновление, затем игра); --settings path подменяет файл настроек
    /// для изолированного прогона.
    [STAThread]
    public static int Main(string[] args)
    {
        // Prints the build before any setup, so it runs without settings or a window.
        if (args.Contains("--version"))
        {
            Console.WriteLine(PlatformInfo.LauncherBuild);
            return 0;
        }

        // Подмена файла настроек ставится до первой их загрузки.
        { var i = Array.IndexOf(args, "--settings"); if (i >= 0 && i + 1 < args.Length)
            LauncherSettings.FileOverride = Path.GetFullPath(args[i + 1]); }

        // Runs in both modes, so a headless run launched after an update cleans up as well.
        SelfUpdater.CleanupAfterUpdate(args);

        // Прогон сценария без окна.
        if (args.Contains("--headless"))
            return HeadlessRun.Run(args);

        var app = new App();
        app.InitializeComponent();

        var settings = LauncherSettings.Load();
        settings.ApplyArgs(args);
        // Controller events are marshalled to the UI thread through the dispatcher; headless mode
        // passes null instead.
        var controller = new GameController(settings, a => app.Dispatcher.BeginInvoke(a));
        var window = new MainWindow(controller);
        DevRun.Attach(args, controller, window);
        // The controller is disposed only when the application exits, not when the window closes.
        app.Exit += (_, _) => controller.Dispose();
        return app.Run(window);
    }
}
