/*
 * Runs headless Avalonia tests against the launcher's windows. They check that the main window
 * loads its resources, which label the play button shows for a given game folder and feed, how the
 * join-key box validates, stores and masks a key, and that the confirm dialog returns true only
 * through its affirm button. Clicks are raised directly as `Button.ClickEvent` rather than through
 * pointer input.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Spinlock.Launcher;

namespace Spinlock.Tests;

public class WindowTests
{
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void MainWindowOpensWithItsResourcesAndOffersDownloadWithoutAGame()
    {
        Sandbox.NewDataFolder();
        var window = new MainWindow();
        window.Show();
        foreach (var key in new[] { "DimBrush", "TextBrush", "BadBrush", "GoodBrush", "BlueBrush", "GunmetalBrush", "CarbonDeepBrush", "Header", "Accent", "Lcd" })
            Assert.NotNull(window.FindResource(key));
        Assert.Equal("DOWNLOAD", window.PlayButton.Content);
        Assert.Contains("no game found", window.VersionText.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PlayButtonOffersWhatTheFeedAndTheFolderCallFor()
    {
        // Opens a fresh window each time and polls up to 100 times at 50 ms, about 5 seconds,
        // because the button and status may change after `Show` returns.
        async Task Expect(string button, string status)
        {
            var window = new MainWindow();
            window.Show();
            for (var wait = 0; wait < 100 && ((string)window.PlayButton.Content! != button || window.StatusText.Text != status); wait++)
                await Task.Delay(50);
            Assert.Equal((button, status), ((string)window.PlayButton.Content!, window.StatusText.Text));
            window.Close();
        }
        var (_, dir) = await InstallerTests.Installed();
        await Expect("PLAY", "Enter your join key to play online.");

        // Publishing release 2.0 with a changed version.txt makes the installed 1.x game out of
        // date, so the button turns to UPDATE.
        var feed = InstallerTests.Publish(new(InstallerTests.Release1) { ["version.txt"] = "2.0" }, "2.0");
        await Expect("UPDATE", "Version 2.0 is out. Download: under 1 MB.");
        await InstallerTests.Install(new GameInstaller(false));
        File.Delete(Path.Combine(dir, "data/a.txt"));
        // After updating to 2.0, deleting one installed file turns the button to REPAIR.
        await Expect("REPAIR", "Some game files are missing or damaged. Download: under 1 MB.");

        // Replacing the feed's release.json with an unsigned "{}" still leaves the installed game
        // playable, with a warning in the status line.
        File.WriteAllText(Path.Combine(feed, "release.json"), "{}");
        await Expect("PLAY", "The update list isn't signed (or is damaged). Nothing was downloaded. You can still play this version.");
    }

    [AvaloniaFact]
    public void JoinKeyBoxRefusesABadKeyAndShowsAGoodOneMasked()
    {
        Sandbox.NewDataFolder();
        var window = new MainWindow();
        window.Show();
        window.KeyBox.Text = "not a key";
        Click(window.KeySave);
        Assert.True(window.KeyError.IsVisible);

        window.KeyBox.Text = "abcdef-ghijk1-mn0pqr-stuvw8";
        Click(window.KeySave);
        Assert.False(window.KeyEntry.IsVisible);
        Assert.Equal("ABCDEF-••••••-••••••-••••••", window.KeyMasked.Text);
        // The stored key drops the dashes, upper-cases the letters and maps look-alike digits:
        // "ghijk1" becomes GHIJKI, "mn0pqr" becomes MNOPQR and "stuvw8" becomes STUVWB.
        Assert.Equal("ABCDEFGHIJKIMNOPQRSTUVWB", KeyStore.Load());
        window.Close();
    }

    [AvaloniaFact]
    public async Task ConfirmIsTrueOnlyThroughItsAffirmButton()
    {
        var owner = new MainWindow();
        owner.Show();
        foreach (var (press, expected) in new[] { ("UNINSTALL", true), ("Cancel", false) })
        {
            var asked = Dialogs.ConfirmAsync(owner, "Uninstall Spinlock?", "Sure?", "UNINSTALL", danger: true);
            // Running the queued UI jobs lets the dialog open and show up in `OwnedWindows` before
            // a button is searched for.
            Dispatcher.UIThread.RunJobs();
            var dialog = owner.OwnedWindows.Single();
            Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string)b.Content! == press));
            Assert.Equal(expected, await asked);
        }
        var closed = Dialogs.ConfirmAsync(owner, "Uninstall Spinlock?", "Sure?", "UNINSTALL");
        Dispatcher.UIThread.RunJobs();
        // Closing the dialog without pressing either button must give false.
        owner.OwnedWindows.Single().Close();
        Assert.False(await closed);
        owner.Close();
    }
}
