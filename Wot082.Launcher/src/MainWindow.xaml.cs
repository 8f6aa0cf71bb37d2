/*
 * Binds the launcher window to a GameController. The constructor subscribes to controller events
 * and wires the buttons, Apply repaints the controls from each ViewState, and user actions call
 * back into the controller. The controller's start step runs only once the window has loaded and
 * is exposed as StartTask; closing the window cancels whatever the controller is doing. The client
 * folder line is refreshed after each state change and after a folder choice, since either can
 * change ClientDir. The settings overlay edits only the site address and falls back to the default
 * site when the box is left empty.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Wot082.Launcher.Core;

namespace Wot082.Launcher;

public partial class MainWindow : Window
{
    private readonly GameController _controller;

    public MainWindow(GameController controller)
    {
        InitializeComponent();
        _controller = controller;
        VersionText.Text = $"Лаунчер: сборка {PlatformInfo.LauncherBuild}. " +
            $"Настройки: {PlatformInfo.AppDataDir}";
        controller.StateChanged += Apply;
        controller.NewsLoaded += items => NewsList.ItemsSource = items;
        // Обновившийся лаунчер просит новое окно сам: ждать, пока его закроют
        // вручную, при автообновлении — значит не обновиться, пока жив старый.
        controller.RestartRequested += Close;
        ShowDir();

        MainButton.Click += OnMain;
        // The secondary button starts the game even when the client is out of date; the main
        // button never passes allowOutdated.
        OutdatedButton.Click += async (_, _) => await controller.PlayAsync(allowOutdated: true);
        VerifyButton.Click += async (_, _) => await controller.VerifyAsync();
        FolderButton.Click += async (_, _) => await ChooseClientAsync();
        SettingsButton.Click += (_, _) => OpenSettings();
        ExitButton.Click += (_, _) => Close();
        SettingsCancel.Click += (_, _) => SettingsOverlay.Visibility = Visibility.Collapsed;
        // Defaults only refills the text box; nothing is stored until Save is pressed.
        SettingsDefaults.Click += (_, _) => SiteBox.Text = PlatformInfo.DefaultSite;
        SettingsSave.Click += OnSaveSettings;

        // StartTask stays null until the window has loaded; the dev autoplay in DevRun polls for
        // it before awaiting it.
        Loaded += (_, _) => StartTask = controller.StartAsync();
        // The close itself is not cancelled here; the controller is only told to stop its current
        // work.
        Closing += (_, _) => controller.Cancel();
    }

    /// Шаг запуска; ожидается посмотреть, чем закончился старт (например, игру
    /// на время глаз из dev-режима). Само окно о нём не заботится.
    public Task? StartTask { get; private set; }

    private void ShowDir()
    {
        DirText.Text = _controller.Settings.ClientDir ?? "—";
        DirText.ToolTip = _controller.Settings.ClientDir;
    }

    /// <summary>
    /// FindResource throws if the key is missing, so the Error, Accent, Ok and TextDim brushes must
    /// be reachable from this window's resources.
    /// </summary>
    private System.Windows.Media.Brush Res(string key) => (System.Windows.Media.Brush)FindResource(key);

    public void Apply(ViewState s)
    {
        // None and Play both fall through to the default label; None is then disabled by the next
        // line.
        MainButton.Content = s.Action switch
        {
            MainAction.ChooseClient => "УКАЗАТЬ ПАПКУ",
            MainAction.Install => "УСТАНОВИТЬ",
            MainAction.Update => "ОБНОВИТЬ",
            MainAction.Cancel => "ОТМЕНА",
            MainAction.Running => "В ИГРЕ",
            _ => "ИГРАТЬ",
        };
        MainButton.IsEnabled = s.ActionEnabled && s.Action != MainAction.None;
        // The outdated-play button appears only when the controller allows it and no operation is
        // running.
        OutdatedButton.Visibility = s.CanPlayOutdated && !s.Busy ? Visibility.Visible : Visibility.Collapsed;

        StatusText.Text = s.Status;
        StatusText.Foreground = Res(s.StatusIsError ? "Error" : "Accent");

        var hasProgress = s.Progress.HasValue;
        ProgressBar.Opacity = hasProgress ? 1 : 0.35;
        // The bar is a two-column grid whose star widths split by the fraction: 0.4 gives 0.4*
        // filled and 0.6* empty. Values are clamped to 0..1, and a missing value draws an empty
        // bar at 0.35 opacity.
        var p = Math.Clamp(s.Progress ?? 0, 0, 1);
        ProgressBar.ColumnDefinitions[0].Width = new GridLength(p, GridUnitType.Star);
        ProgressBar.ColumnDefinitions[1].Width = new GridLength(1 - p, GridUnitType.Star);
        // Подпись всегда занимает высоту, иначе пропадание текста сдвигает
        // раскладочную панель и кнопка прыгает вслед за записью «…собираемся».
        DetailText.Text = hasProgress && s.ProgressDetail.Length > 0 ? s.ProgressDetail : " ";

        ClientText.Text = s.Client;
        InstalledText.Text = s.Installed;
        AvailableText.Text = s.Available;
        ServerText.Text = s.ServerLine;
        // Ok brush when the server is fine, a dim one while the server line is the placeholder —,
        // and the error colour otherwise.
        ServerDot.Fill = Res(s.ServerOk ? "Ok" : s.ServerLine == "—" ? "TextDim" : "Error");

        // Secondary buttons stay off while anything runs or the game is open; Verify also needs a
        // client, and the installed text must differ from не установлен.
        var idle = !s.Busy && s.Action != MainAction.Running;
        VerifyButton.IsEnabled = idle && s.HasClient && s.Installed != "не установлен";
        FolderButton.IsEnabled = idle;
        SettingsButton.IsEnabled = idle;
        ShowDir();
    }

    private async void OnMain(object sender, RoutedEventArgs e)
    {
        // Acts on the action that is current at click time; Running and None do nothing.
        switch (_controller.State.Action)
        {
            case MainAction.ChooseClient: await ChooseClientAsync(); break;
            case MainAction.Install:
            case MainAction.Update: await _controller.InstallOrUpdateAsync(); break;
            case MainAction.Play: await _controller.PlayAsync(allowOutdated: false); break;
            case MainAction.Cancel: _controller.Cancel(); break;
        }
    }

    private async Task ChooseClientAsync()
    {
        var start = _controller.Settings.ClientDir;
        var dialog = new OpenFolderDialog
        {
            Title = "Папка World of Tanks 0.8.2 (там, где WorldOfTanks.exe)",
            Multiselect = false,
        };
        // The dialog opens at the saved client folder only if that folder still exists; cancelling
        // leaves everything unchanged.
        if (start != null && Directory.Exists(start)) dialog.InitialDirectory = start;
        if (dialog.ShowDialog(this) != true) return;

        // A non-null result is the reason the folder was rejected and is shown in the warning; the
        // path line is refreshed either way.
        var rejected = await _controller.ChangeClientDirAsync(dialog.FolderName);
        if (rejected != null)
            System.Windows.MessageBox.Show(this,
                dialog.FolderName + "\n\nЭта папка не подходит: " + rejected +
                ".\nНужна папка клиента World of Tanks 0.8.2 — с WorldOfTanks.exe и version.xml.",
                "Папка клиента", MessageBoxButton.OK, MessageBoxImage.Warning);
        ShowDir();
    }

    private void OpenSettings()
    {
        SiteBox.Text = _controller.Settings.Site;
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    private async void OnSaveSettings(object sender, RoutedEventArgs e)
    {
        // An empty box means the default site. Any other text must pass PlatformInfo.ToHttp
        // without a UriFormatException; otherwise the message goes to VersionText and the overlay
        // stays open.
        var site = (SiteBox.Text ?? "").Trim();
        try { if (site.Length > 0) PlatformInfo.ToHttp(site); }
        catch (UriFormatException) { VersionText.Text = "Адрес не похож на адрес сайта."; return; }
        SettingsOverlay.Visibility = Visibility.Collapsed;
        await _controller.ChangeSiteAsync(site.Length > 0 ? site : PlatformInfo.DefaultSite);
    }
}
