/*
 * Main launcher window: it wires the play button, the gear menu and the join-key box, and once the
 * window opens it runs the launcher's self-update check, the server status, the news and the game
 * check all at once. The fields updating, download, game, busy, checkingGame, latest, plan and
 * gameFolder are the only inputs to ShowReady and ShowButton, so every method that changes one of
 * them calls ShowReady afterwards. The single play button cancels, installs or starts the game,
 * depending on those fields. Move and uninstall both finish in AfterFolderChangeAsync, which finds
 * the folder again and checks it again. A timer polls the server, except while the game runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Velopack;

namespace Spinlock.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// StatusWait is the wait handed to each server query, and StatusEvery is how often statusTimer
    /// fires.
    /// </summary>
    static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(2), StatusEvery = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Ticks on the UI thread and calls RefreshServerAsync; OnPlay stops it while the game runs and
    /// OnGameClosed starts it again.
    /// </summary>
    readonly DispatcherTimer statusTimer;
    readonly Updater updater = new();
    /// <summary>
    /// Built in the constructor because it takes updater.IsInstalled.
    /// </summary>
    readonly GameInstaller installer;
    string gameFolder;                  // the install on disk, unless --game says otherwise
    GameManifest latest;                // what the server serves now
    /// <summary>
    /// Left null when Plan throws, and then ShowButton treats the game as playable, or as
    /// unreachable when there is no folder.
    /// </summary>
    InstallPlan plan;                   // the local copy checked against it, scheme to scheme
    /// <summary>
    /// Starts true, so OnPlay ignores clicks and Move and Uninstall stay disabled until the first
    /// RefreshGameAsync has finished.
    /// </summary>
    bool checkingGame = true;
    CancellationTokenSource download;   // set while downloading, so the button can cancel it
    /// <summary>
    /// Non-null from a successful start until OnGameClosed runs.
    /// </summary>
    System.Diagnostics.Process game;
    /// <summary>
    /// Set while a launcher update downloads; it is reset only when the update fails, because
    /// success restarts the process.
    /// </summary>
    bool updating;
    string joinKey = KeyStore.Load();   // the player's key, shown masked
    string busy;                       // "MOVING" or "UNINSTALLING", which drives the button
    /// <summary>
    /// The first command-line element is the program itself, so Skip(1) leaves only the arguments
    /// given to GameFolder.Find.
    /// </summary>
    readonly string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
    /// <summary>
    /// Held as fields so ShowReady can change their headers and enabled state after the flyout is
    /// built.
    /// </summary>
    readonly MenuItem gearWhere, gearShow, gearMove, gearUninstall;

    public MainWindow()
    {
        // Disabled, so it only shows the text that ShowReady puts in its header.
        gearWhere  = new MenuItem { IsEnabled = false };
        gearShow   = new MenuItem { Header = "Show Game Folder" };
        gearMove   = new MenuItem { Header = "Move Game…" };
        gearUninstall = new MenuItem { Header = "Uninstall Game…" };

        InitializeComponent();
        // The folder comes from the arguments or the installer's default folder, and it is null
        // when neither yields a game.
        installer  = new GameInstaller(updater.IsInstalled);
        gameFolder = GameFolder.Find(args, installer.InstallDir);
        // Runs after the folder is found, because both version lines depend on it.
        ShowVersions();
        PlayButton.Click += OnPlay;
        GearButton.Flyout = new MenuFlyout
        {
            Placement = PlacementMode.TopEdgeAlignedRight,
            Items =
            {
                gearWhere,
                new Separator(),
                gearShow,
                gearMove,
                gearUninstall,
            },
        };
        gearShow.Click += async (_, _) =>
        {
            // Does nothing if the folder is unset or has gone from disk.
            if (gameFolder != null && Directory.Exists(gameFolder))
                await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(gameFolder));
        };
        gearMove.Click += async (_, _) => await MoveGameAsync();
        gearUninstall.Click += async (_, _) => await UninstallGameAsync();
        // Cancelling makes a running InstallAsync end with OperationCanceledException, which
        // InstallGameAsync reports as a pause.
        Closing += (_, _) => download?.Cancel();
        KeyChange.Click += (_, _) => ShowKey(true);
        KeyCancel.Click += (_, _) => ShowKey(false);
        KeySave.Click   += (_, _) => SaveKey();
        KeyBox.KeyDown  += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) SaveKey(); };
        ShowKey(joinKey == null);       // nothing to show, so ask for it
        ShowReady();
        // Ticks post RefreshServerAsync on the UI thread at Background priority every StatusEvery.
        statusTimer = new DispatcherTimer(StatusEvery, DispatcherPriority.Background, async (_, _) => await RefreshServerAsync());
        Opened += async (_, _) =>
        {
            statusTimer.Start();
            // Cached news fills the panel first, so it isn't empty while the fetch runs.
            ShowNews(NewsFeed.Cached());
            // The four tasks interleave on the UI thread at their awaits, so each one updates the
            // controls it owns as soon as it finishes.
            await Task.WhenAll(UpdateAsync(), RefreshServerAsync(), RefreshNewsAsync(), RefreshGameAsync());
        };
    }

    /// <summary>The join key: a saved one shows masked, anything else asks for it.</summary>
    void ShowKey(bool entering)
    {
        // Exactly one of KeyShown and KeyEntry is visible: a saved key shows masked unless the
        // player asked to change it, and no key always shows the entry box.
        KeyShown.IsVisible = !entering && joinKey != null;
        KeyEntry.IsVisible = entering || joinKey == null;
        // With no saved key there is nothing to go back to, so Cancel is hidden.
        KeyCancel.IsVisible = joinKey != null;
        KeyMasked.Text = joinKey == null ? "" : KeyStore.Masked(joinKey);
        KeyError.IsVisible = false;
        // Cleared every time, so a key that was half typed and then cancelled never comes back.
        KeyBox.Text = "";
        ShowReady();                    // PLAY needs to know whether there's a key to be had
    }

    void SaveKey()
    {
        // A null result means the text was rejected; the returned value, not the raw text, becomes
        // joinKey, and "?? ''" covers a TextBox whose Text is null.
        string key = KeyStore.Save(KeyBox.Text ?? "");
        if (key == null)
        {
            KeyError.Text = "That isn't a join key. It's 24 letters and digits, like ABCDEF-GHIJKL-MNOPQR-STUVWX.";
            KeyError.IsVisible = true;
            return;
        }
        joinKey = key;
        ShowKey(false);
    }

    /// <summary>The launcher's and the game's versions, one line each.</summary>
    void ShowVersions()
    {
        // Velopack's version once the launcher is installed, the assembly's when a
        // stand-in folder is what's being run.
        string version = updater.Version ?? (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) + " (development)");
        // An installed launcher shows only its version; a development run also shows the game
        // folder in use, or "no game found".
        VersionText.Text = updater.IsInstalled ? "Version " + version : "Version " + version + "  ·  " + (gameFolder ?? "no game found");
        // Falls back to "not installed" when GameFolder.Version yields null.
        LocalVersion.Text = "Local Version: " + (GameFolder.Version(gameFolder) ?? "not installed");
    }

    /// <summary>
    /// Whether the install on disk is the one this launcher publishes. A game
    /// found some other way is the dev build, and the launcher never replaces that.
    /// </summary>
    bool Managed => gameFolder == null || string.Equals(Path.GetFullPath(gameFolder), Path.GetFullPath(installer.InstallDir), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the play button is download rather than play. No install at all
    /// counts, even with PLAY still disabled while the feed is checked: a copy of
    /// the game anywhere else is the dev build, and that one is installed.
    /// </summary>
    bool NeedsInstall => gameFolder == null || (Managed && latest != null && plan?.Needed is { Count: > 0 });

    /// <summary>
    /// The cut-off is 1048576 bytes (1 MiB), so 500000 bytes reads "under 1 MB" and larger sizes go
    /// through GameInstaller.Mb.
    /// </summary>
    static string Size(long bytes) => bytes < 1048576 ? "under 1 MB" : GameInstaller.Mb(bytes) + " MB";

    /// <summary>Works out where the game is and whether it's the published one.</summary>
    async Task RefreshGameAsync()
    {
        // A folder named with --game is somewhere else entirely, and there is no
        // knowing whether its files are wrong: a build is replaced on every build,
        // so whatever their checksums say, the game there is as good as this one.
        // DOWNLOAD can't repair it, because it works on the default install, so
        // what the button would say about an installed copy mustn't be said.
        if (!Managed)
        {
            // An unmanaged folder is never checked against the feed, so Managed alone keeps
            // NeedsInstall false and the button at PLAY.
            checkingGame = false;
            ShowReady();
            return;
        }
        // Set and shown before the network call, so PLAY is blocked and the status reads "Looking
        // for the game…" while it runs.
        checkingGame = true;
        ShowReady();
        // CancellationToken.None: closing the window doesn't stop this fetch; a null result means
        // no manifest was obtained.
        latest = await installer.FetchManifestAsync(CancellationToken.None);
        try
        {
            // Plan runs on the thread pool, off the UI thread; a null manifest or any exception
            // leaves plan null.
            plan = latest == null ? null : await Task.Run(() => installer.Plan(latest));
        }
        catch (Exception) { plan = null; }
        // Cleared whether or not the fetch or plan succeeded, so a failure can't leave PLAY
        // blocked.
        checkingGame = false;
        ShowReady();
    }

    /// <summary>The button and status line, from what this launcher knows right now.</summary>
    void ShowReady()
    {
        ShowButton();

        // Move and Uninstall need all five activities idle, an existing folder and a managed
        // install, so a --game folder can never be moved or removed from here.
        bool idle = !updating && download == null && game == null && busy == null && !checkingGame;
        gearWhere.Header = gameFolder != null ? "Installed in " + gameFolder : "Not installed yet";
        // Show Game Folder stays usable even while something is running.
        gearShow.IsEnabled = gameFolder != null;
        gearMove.IsEnabled = idle && gameFolder != null && Managed;
        gearUninstall.IsEnabled = idle && gameFolder != null && Managed;
    }

    void ShowButton()
    {
        // The branches run in priority order: busy, then updating, then download, then no folder,
        // then install needed, then play. A download in progress shows CANCEL even while
        // gameFolder is still null.
        if (busy != null)
        {
            PlayButton.IsEnabled = false;
            PlayButton.Content = busy;
            return;
        }

        if (updating)
        {
            PlayButton.IsEnabled = false;
            PlayButton.Content = "UPDATING";
            return;
        }

        if (download != null)
        {
            // Kept enabled so a click reaches OnPlay, which cancels.
            PlayButton.IsEnabled = true;
            PlayButton.Content = "CANCEL";
            return;
        }

        if (gameFolder == null)
        {
            PlayButton.Content = "DOWNLOAD";
            // A missing feed disables DOWNLOAD for good; a finished check with no manifest leaves
            // it enabled, so a click can try again.
            PlayButton.IsEnabled = !checkingGame && installer.Feed != null;
            // Three different reasons for nothing to download, and saying the
            // wrong one sends the player away to fix a problem that isn't there.
            StatusText.Text = checkingGame ? "Looking for the game…"
                : installer.Feed == null ? "No game found, and this build has no download feed. Start it with --game \"folder\"."
                : latest == null && installer.Problem != null ? installer.Problem
                : latest == null || plan == null ? "Couldn't reach the download server. Check your connection, then click Download."
                : $"Spinlock {latest.Version} isn't installed yet. Download: {Size(plan.Download)}.";
            return;
        }

        // With gameFolder set, NeedsInstall is true only if latest and plan are both non-null, so
        // the lines below can use them; while the game runs, this falls through to RUNNING.
        if (NeedsInstall && game == null)
        {
            // For example, installed 1.2 with latest 1.3 gives UPDATE; equal versions with files
            // still needed give REPAIR.
            bool update = latest.Version != installer.InstalledVersion();
            PlayButton.IsEnabled = true;
            PlayButton.Content = update ? "UPDATE" : "REPAIR";
            StatusText.Text = update ? $"Version {latest.Version} is out. Download: {Size(plan.Download)}."
                : "Some game files are missing or damaged. Download: " + Size(plan.Download) + ".";
            return;
        }

        // RUNNING is shown disabled; OnGameClosed brings PLAY back.
        PlayButton.IsEnabled = game == null;
        PlayButton.Content = game == null ? "PLAY" : "RUNNING";
        // PLAY still goes ahead on a stale game when the feed is unreachable: the
        // game checks its own content against the server.
        StatusText.Text = game != null ? "Spinlock is running."
            : latest == null && installer.Problem != null ? installer.Problem + " You can still play this version."
            : joinKey == null ? "Enter your join key to play online."
            : "Ready.";
    }

    async Task UpdateAsync()
    {
        // Only an installed launcher updates itself; a development run skips this and leaves the
        // status to the other refreshes.
        if (!updater.IsInstalled)
            return;

        try
        {
            StatusText.Text = "Checking for updates…";
            UpdateInfo update = await updater.CheckAsync();
            // A null result means there is no newer release, and the game's own status comes back.
            if (update == null)
            {
                ShowReady();
                return;
            }

            // Set before the download starts, so the button reads UPDATING and OnPlay ignores
            // clicks.
            updating = true;
            ShowReady();
            Progress.IsVisible = true;
            StatusText.Text = $"Downloading version {update.TargetFullRelease.Version}…";
            // Each progress value is posted to the UI thread instead of being set directly, since
            // the callback may arrive on another thread.
            await updater.DownloadAsync(update, p => Dispatcher.UIThread.Post(() => Progress.Value = p));
            StatusText.Text = "Installing the update. The launcher will restart…";
            updater.ApplyAndRestart(update);   // restarts the launcher, so this never returns here
        }
        catch (Exception ex)
        {
            // Undoes the updating state, so the installed game can still be played.
            updating = false;
            Progress.IsVisible = false;
            ShowReady();
            StatusText.Text = "Couldn't check for updates (" + ex.Message + "). You can still play this version.";
        }
    }

    async Task InstallGameAsync()
    {
        // The button was pressed from a build with no feed, or while the check
        // failed, and there is nothing to download until that check finds one.
        if (latest == null)
        {
            // A second try at fetching the manifest; if that also fails, the click does nothing
            // more than refresh the status.
            await RefreshGameAsync();
            if (latest == null)
                return;
        }

        // A later RefreshGameAsync may replace latest, so the progress text and the result message
        // use this captured copy.
        var release = latest;     // what the player agreed to download
        // Non-null makes ShowButton show CANCEL and makes OnPlay cancel; it is set before
        // ShowReady so the button changes straight away.
        download = new CancellationTokenSource();
        Progress.Value = 0;
        Progress.IsVisible = true;
        ShowReady();
        StatusText.Text = "Checking the game files…";

        // Created on the UI thread, so its reports run there; for example, 30 MB done of 120 MB
        // sets the bar to 25 and the text to "25%".
        var reporter = new Progress<(long done, long total)>(p =>
        {
            // Zero bytes to fetch still fills the bar, or it would sit empty while
            // the game is verified and moved into place.
            Progress.Value = p.total == 0 ? 100 : 100.0 * p.done / p.total;
            StatusText.Text = $"Downloading Spinlock {release.Version}: {Progress.Value:0}%";
        });

        string outcome;
        try
        {
            // Every file is checked and any the player already has are left alone,
            // so this is an update too, and a repair when part of the game is gone.
            await installer.InstallAsync(release, reporter, download.Token);
            // Only a finished install points gameFolder at the installer's folder.
            gameFolder = installer.InstallDir;
            outcome = "Spinlock " + release.Version + " is installed. Ready.";
        }
        catch (OperationCanceledException) { outcome = "Download paused. Click the button to carry on from where it stopped."; }
        catch (Exception ex) { outcome = "The download stopped: " + ex.Message; }

        // Cleared before refreshing, or ShowButton would keep showing CANCEL.
        download.Dispose();
        download = null;
        Progress.IsVisible = false;
        ShowVersions();

        // Work out what the folder now holds, and ask the server about it.
        await RefreshGameAsync();
        // RefreshGameAsync rewrites the status through ShowReady, so the outcome is written after
        // it.
        StatusText.Text = outcome;
        // The server list is read from gameFolder, which may have just changed.
        await RefreshServerAsync();
    }

    /// <summary>
    /// async void because it is an event handler; one button cancels, installs or plays, depending
    /// on state.
    /// </summary>
    async void OnPlay(object sender, RoutedEventArgs e)
    {
        // A running download takes priority: this click only cancels it.
        if (download != null)
        {
            download.Cancel();     // the running download stops, and finishes above
            return;
        }
        // Clicks are ignored in these states, even where ShowButton left PLAY enabled, such as
        // during checkingGame.
        if (updating || game != null || checkingGame || busy != null)
            return;

        if (NeedsInstall)
        {
            // A download that runs minutes is shown before it starts with what it
            // needs, and only when there is a choice: a partial install to continue
            // must not be pointed at some other folder, and a paused download would
            // ask for its own folder back.
            if (gameFolder == null && !installer.HasStoppedDownload)
            {
                // Captured so the dialog's text uses the plan that existed when it opened; with no
                // plan only the free space shows, because empty parts are dropped.
                var sized = plan;
                string folder = await Dialogs.ChooseFolderAsync(this, installer, "Install Spinlock", "INSTALL",
                    installer.InstallDir, d => string.Join("  ·  ", new[]
                    {
                        sized == null ? "" : $"Download: {Size(sized.Download)}, {Size(sized.Bytes)} once installed",
                        Dialogs.FreeSpace(d),
                    }.Where(t => t.Length > 0)));
                // Null means the player closed the dialog, so nothing is installed.
                if (folder == null)
                    return;
                // Must come before InstallGameAsync, so the download goes into the chosen folder.
                installer.UseFolder(folder);
            }
            await InstallGameAsync();
            return;
        }
        if (gameFolder == null)
            return;

        try
        {
            // The current server key goes in whatever form, and the game stores it
            // where it normally reads the key from, so Play uses this one instead of
            // whatever the settings file says.
            game = GameFolder.Start(gameFolder, joinKey);
        }
        catch (Exception ex)
        {
            StatusText.Text = "The game would not start: " + ex.Message;
            return;
        }
        // A null process is a failure too, and game stays null, so PLAY remains available.
        if (game == null)
        {
            StatusText.Text = "The game would not start.";
            return;
        }

        game.EnableRaisingEvents = true;          // raised off this thread, on the UI's below
        game.Exited += (_, _) => Dispatcher.UIThread.Post(OnGameClosed);
        // No polling while the game runs; OnGameClosed starts it again.
        statusTimer.Stop();
        ShowReady();
        // The game owns the machine's input now. Get out of its way.
        WindowState = WindowState.Minimized;
    }

    async Task MoveGameAsync()
    {
        string folder = await Dialogs.ChooseFolderAsync(this, installer, "Move Spinlock", "MOVE", installer.InstallDir, Dialogs.FreeSpace);
        // A cancelled dialog or the same folder does nothing; the paths are compared as in
        // Managed, full and case-insensitive.
        if (folder == null || string.Equals(Path.GetFullPath(folder), Path.GetFullPath(installer.InstallDir), StringComparison.OrdinalIgnoreCase))
            return;

        // MOVING disables the button and, through idle, the gear's Move and Uninstall.
        busy = "MOVING";
        Progress.Value = 0;
        Progress.IsVisible = true;
        ShowReady();
        StatusText.Text = "Moving Spinlock to " + folder + "…";
        string outcome;
        try
        {
            await installer.MoveAsync(folder, new Progress<(long done, long total)>(p =>
                Progress.Value = p.total == 0 ? 100 : 100.0 * p.done / p.total));
            outcome = "Spinlock is now in " + installer.InstallDir + ".";
        }
        catch (Exception ex)
        {
            outcome = "The game wasn't moved: " + ex.Message;
        }
        // Success and failure both go through here, so busy is always cleared.
        await AfterFolderChangeAsync(outcome);
    }

    async Task UninstallGameAsync()
    {
        // It takes the game off this machine, and getting it onto one again takes a
        // full download, so it is said plainly.
        bool sure = await Dialogs.ConfirmAsync(this, "Uninstall Spinlock?",
            "This removes the game from " + installer.InstallDir + ". Your game settings, " +
            "controls and join key stay, so DOWNLOAD puts it back as it was. Files of your own in that folder are left alone.",
            "UNINSTALL", danger: true);
        // Declining changes nothing.
        if (!sure)
            return;

        // Blocks the button and the gear for the whole removal.
        busy = "UNINSTALLING";
        ShowReady();
        string outcome;
        try
        {
            await installer.UninstallAsync();
            outcome = "Spinlock is uninstalled. Click Download to install it again.";
        }
        catch (Exception ex)
        {
            outcome = "The game wasn't uninstalled: " + ex.Message;
        }
        await AfterFolderChangeAsync(outcome);
    }

    async Task AfterFolderChangeAsync(string outcome)
    {
        // Cleared first, so the ShowReady calls below rebuild the normal button rather than the
        // busy label.
        busy = null;
        Progress.IsVisible = false;
        // Found again exactly as at startup; if Find returns null after an uninstall, the button
        // becomes DOWNLOAD.
        gameFolder = GameFolder.Find(args, installer.InstallDir);
        ShowVersions();
        await RefreshGameAsync();
        // Written after RefreshGameAsync for the same reason as in InstallGameAsync: ShowReady
        // would overwrite it.
        StatusText.Text = outcome;
        await RefreshServerAsync();
    }

    /// <summary>
    /// Posted from the process's Exited event, so it runs on the UI thread.
    /// </summary>
    async void OnGameClosed()
    {
        // Releases the process object before game is cleared, which brings back PLAY.
        game?.Dispose();
        game = null;
        ShowReady();
        WindowState = WindowState.Normal;
        Activate();
        statusTimer.Start();
        // Asks now instead of waiting up to StatusEvery for the next tick.
        await RefreshServerAsync();
    }

    async Task RefreshNewsAsync()
    {
        NewsFile news = await NewsFeed.FetchAsync();
        // A failed fetch keeps whatever is shown, cached or earlier.
        if (news != null)
            ShowNews(news);
    }

    void ShowNews(NewsFile news)
    {
        if (news == null)
            return;

        // Clear also removes the XAML placeholder NewsEmpty, which is added back when there are no
        // items.
        NewsList.Children.Clear();
        if (news.Items.Count == 0)
        {
            NewsList.Children.Add(NewsEmpty);
            return;
        }

        foreach (NewsItem item in news.Items)
        {
            var stack = new StackPanel { Spacing = 4 };

            if (item.Image != null)
                stack.Children.Add(FeatureImage(item));

            // A tag of "patch" is labelled PATCH NOTES, and any other tag, including none, NEWS.
            string tag = item.Tag == "patch" ? "PATCH NOTES" : "NEWS";
            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(item.Date) ? tag : item.Date + "  ·  " + tag,
                Classes = { "label" },
                Foreground = (IBrush)this.FindResource("BlueBrush"),
            });
            stack.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontFamily = (FontFamily)this.FindResource("Header"),
                FontSize = 18,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (IBrush)this.FindResource("TextBrush"),
            });
            if (!string.IsNullOrEmpty(item.Body))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = item.Body,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (IBrush)this.FindResource("DimBrush"),
                });
            }

            // The watch button appears only when VideoAddress returns an address, and each button
            // keeps its own item's address.
            Uri video = NewsFeed.VideoAddress(item);
            if (video != null)
            {
                var watch = new Button
                {
                    Content = "WATCH ON YOUTUBE",
                    Classes = { "small" },
                    FontFamily = (FontFamily)this.FindResource("Header"),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                ToolTip.SetTip(watch, "Opens the video in your web browser");
                watch.Click += async (_, _) => await Launcher.LaunchUriAsync(video);
                stack.Children.Add(watch);
            }

            NewsList.Children.Add(stack);
        }
    }

    /// <summary>
    /// The image behind an item, in a 16:9 banner that fills it and stays hidden
    /// until the picture has loaded.
    /// </summary>
    static Border FeatureImage(NewsItem item)
    {
        // UniformToFill crops the picture to fill the banner instead of letterboxing it.
        var image = new Image { Stretch = Stretch.UniformToFill };
        var banner = new Border
        {
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 6),
            IsVisible = false,
            Child = image,
        };

        banner.SizeChanged += (_, e) =>
        {
            // Height follows width at 16:9, so a 640-wide banner is 360 high.
            if (e.WidthChanged)
                banner.Height = e.NewSize.Width * 9 / 16;
        };

        // Loading is posted, so FeatureImage returns at once; if the load returns null, the banner
        // stays hidden and leaves no empty box.
        Dispatcher.UIThread.Post(async () =>
        {
            Bitmap picture = await NewsFeed.LoadImageAsync(item);
            if (picture != null)
            {
                image.Source = picture;
                banner.IsVisible = true;
            }
        });
        return banner;
    }

    async Task RefreshServerAsync()
    {
        // Servers listed in the game folder are asked with StatusWait, and the first with a status
        // in result order wins; null means none answered.
        ServerStatus status = (await ServerQuery.AskAsync(ServerQuery.ReadServers(gameFolder), StatusWait))
            .FirstOrDefault(a => a.Status != null)?.Status;

        if (status == null)
        {
            ServerDot.Fill = (IBrush)this.FindResource("BadBrush");
            ServerName.Text = "Offline";
            ServerMap.Text = "";
            ServerPlayers.Text = "";
            ServerPhase.Text = "No answer. The server may be down or restarting.";
            ServerVersion.Text = "Server Version: ?";
            ServerMessageBox.IsVisible = false;
            return;
        }

        ServerDot.Fill = (IBrush)this.FindResource("GoodBrush");
        ServerName.Text = string.IsNullOrWhiteSpace(status.Name) ? "Spinlock server" : status.Name;
        ServerMap.Text = string.Join("  ·  ", new[] { status.Map, status.Mode }.Where(t => !string.IsNullOrWhiteSpace(t)));
        // Shown as players over capacity, for example 7/16.
        ServerPlayers.Text = $"{status.Players}/{status.Capacity}";
        ServerPhase.Text = string.IsNullOrWhiteSpace(status.Phase) ? "" :
            status.TimeLeft > 0 ? $"{status.Phase}  ·  {TimeSpan.FromSeconds(status.TimeLeft):m\\:ss} left" : status.Phase;
        ServerVersion.Text = "Server Version: " + (string.IsNullOrWhiteSpace(status.Version) ? "?" : status.Version);

        // Hidden when the server sends no message or a blank one.
        ServerMessageBox.IsVisible = !string.IsNullOrWhiteSpace(status.Message);
        ServerMessage.Text = status.Message ?? "";
    }
}
