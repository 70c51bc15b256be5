/*
 * Builds the launcher's modal dialogs in code. Shell makes a fixed-width window centred on its
 * owner, Body stacks a heading above the given parts, and Row right-aligns the buttons. Colours
 * and fonts are looked up by key from the owner's resources, so those keys must be resolvable from
 * the owner. ConfirmAsync reports whether the affirm button closed the dialog. ChooseFolderAsync
 * returns a folder the installer has resolved, or null.
 */
namespace Spinlock.Launcher;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

/// <summary>
/// The launcher's own dialogs: confirmations and the install folder chooser.
/// </summary>
public static class Dialogs
{
    public static async Task<bool> ConfirmAsync(Window owner, string heading, string text, string yes, bool danger = false)
    {
        // Only the affirm button sets this, so closing the window any other way returns false.
        var outcome = false;
        var dialog = Shell(owner, heading);

        var affirm = new Button { Content = yes, Classes = { danger ? "danger" : "primary" }, FontFamily = Font(owner, "Header") };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 4) };

        affirm.Click += (_, _) => { outcome = true; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();

        dialog.Content = Body(owner, heading,
            new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Brush(owner, "DimBrush") },
            Row(cancel, affirm));

        // ShowDialog finishes only once the dialog closes, so outcome is read after any click has
        // set it.
        await dialog.ShowDialog(owner);
        return outcome;
    }

    /// <summary>Null if the player backs out; otherwise a folder the launcher has approved.</summary>
    public static async Task<string?> ChooseFolderAsync(Window owner, GameInstaller installer, string heading, string action, string start, Func<string, string> note)
    {
        var dialog = Shell(owner, heading);
        // This starts as the caller's suggestion and has not yet been resolved by the installer;
        // only confirm runs it through Resolve with createIfMissing.
        string? chosen = start;

        var path = new TextBlock { Text = chosen, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas,monospace"), Foreground = Brush(owner, "TextBrush"), VerticalAlignment = VerticalAlignment.Center };
        var browse = new Button { Content = "Browse…", Padding = new Thickness(12, 3), VerticalAlignment = VerticalAlignment.Center };
        var info = new TextBlock { Text = note(chosen), TextWrapping = TextWrapping.Wrap, Foreground = Brush(owner, "DimBrush") };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush(owner, "BadBrush"), IsVisible = false };
        var confirm = new Button { Content = action, Classes = { "primary" }, FontFamily = Font(owner, "Header") };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 4) };

        void Reject(string reason)
        {
            error.Text = reason;
            error.IsVisible = true;
        }

        browse.Click += async (_, _) =>
        {
            // The picker opens in the current folder if it exists, else in its parent if that
            // exists, else with no suggested location.
            var start = Directory.Exists(chosen) ? dialog.StorageProvider.TryGetFolderFromPathAsync(chosen!)
                     : Path.GetDirectoryName(chosen!) is { } parent && Directory.Exists(parent) ? dialog.StorageProvider.TryGetFolderFromPathAsync(parent)
                     : Task.FromResult<IStorageFolder?>(null);

            var picked = await dialog.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose where Spinlock goes",
                AllowMultiple = false,
                SuggestedStartLocation = await start,
            });

            if (picked.Count == 0) return;
            var location = picked[0].TryGetLocalPath();
            // A pick with no local path is ignored.
            if (location is null) return;

            // Browsing checks the folder without creating it. A rejection shows its reason and
            // keeps the previous choice, while an approval hides any old error.
            var approved = installer.Resolve(location, out var reason, createIfMissing: false);
            error.Text = reason ?? "";
            error.IsVisible = reason is not null;
            if (approved is not null)
            {
                chosen = approved;
                path.Text = approved;
                info.Text = note(approved);
            }
        };

        confirm.Click += (_, _) =>
        {
            // Confirming resolves the folder again, now allowed to create it, and closes with the
            // resolved path rather than the shown one. On failure the dialog stays open and shows
            // why.
            var approved = installer.Resolve(chosen!, out var reason, createIfMissing: true);
            if (approved is null) { Reject(reason ?? ""); return; }

            dialog.Close(approved);
        };

        cancel.Click += (_, _) => dialog.Close(null);

        // The path takes the remaining width, column 1 is a 10-pixel gap, and Browse sits in
        // column 2 at its own width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,Auto"),
            Children = { path, browse }
        };
        var box = new Border { Background = Brush(owner, "GunmetalBrush"), Padding = new Thickness(10, 8), Child = grid };
        Grid.SetColumn(browse, 2);

        dialog.Content = Body(owner, heading,
            new TextBlock { Text = "INSTALL SPINLOCK TO", Classes = { "label" } },
            box,
            info,
            error,
            Row(cancel, confirm));

        return await dialog.ShowDialog<string?>(owner);
    }

    public static string FreeSpace(string dir)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
            // This divides by 2^30, so the figure is in binary gigabytes: 53,687,091,200 bytes
            // shows as 50.0 GB. Any exception while reading the path or drive gives an empty
            // string instead.
            return $"{drive.AvailableFreeSpace / 1.073741824e9:0.0} GB free on {drive.Name}";
        }
        catch (Exception) { return ""; }
    }

    private static Window Shell(Window owner, string heading) => new()
    {
        Title = heading,
        Width = 520,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Icon = owner.Icon,
        Background = Brush(owner, "CarbonDeepBrush"),
    };

    private static StackPanel Body(Window owner, string heading, params Control[] parts)
    {
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = heading,
            FontFamily = Font(owner, "Header"),
            FontSize = 20,
            Foreground = Brush(owner, "TextBrush"),
        });

        foreach (var part in parts) panel.Children.Add(part);
        return panel;
    }

    private static StackPanel Row(params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var button in buttons)
        {
            // Each button is centred vertically so that buttons with different padding line up in
            // the row.
            button.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(button);
        }
        return row;
    }

    private static IBrush Brush(Window owner, string key) => (IBrush)owner.FindResource(key)!;
    private static FontFamily Font(Window owner, string key) => (FontFamily)owner.FindResource(key)!;
}
