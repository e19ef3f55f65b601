/*
 * Handles the settings page's folder actions and scrolling. The view builds its model from the
 * page view model. While the view is attached to the visual tree, opening the extra section
 * scrolls that section into view. Picking a folder refuses paths containing whitespace, then
 * stores the path and calls ChangeFolder. Opening a folder hands it to the platform's file
 * manager, and failures from either action go to Sentry and an error toast.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using GamerVII.Notification.Avalonia;
using Sentry;

namespace Gml.Launcher.Views.CaldaRio;

public partial class HfSettingsView : HfPageView<SettingsPageViewModel, HfSettingsModel>
{
    /// <summary>
    /// Subscription that scrolls the "More" panel into view; it exists only between attach and
    /// detach.
    /// </summary>
    private IDisposable? _more;

    public HfSettingsView()
    {
        InitializeComponent();
    }

    protected override HfSettingsModel CreateModel(SettingsPageViewModel page)
    {
        return new HfSettingsModel(page, null);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Disposing first leaves at most one live subscription if the view is attached again.
        _more?.Dispose();
        _more = Model?
            .WhenAnyValue(m => m.ShowMore)
            .Where(open => open)
            .Subscribe(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Posting at Loaded priority lets the panel, revealed by the same ShowMore change,
                // be laid out before BringIntoView runs.
                var more = this.FindControl<Avalonia.Controls.Control>("More");
                more?.BringIntoView();
            }, Avalonia.Threading.DispatcherPriority.Loaded));
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        _more?.Dispose();
        _more = null;
    }

    private async void OnPickFolder(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } page) return;
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        try
        {
            var folders = await top.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    AllowMultiple = false,
                    Title = "Папка игры"
                });

            // A cancelled picker yields no folders, so nothing changes.
            if (folders.Count != 1) return;

            var path = folders[0].Path.LocalPath;
            // Any whitespace, tabs included, rejects the path and leaves InstallationFolder
            // unchanged.
            if (path.Any(char.IsWhiteSpace))
            {
                ShowFolderError(page, "В пути есть пробелы. Выбери папку без них.");
                return;
            }

            // The normalized path is assigned before ChangeFolder is called.
            page.InstallationFolder = System.IO.Path.GetFullPath(path);
            page.ChangeFolder();
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            ShowFolderError(page, "Не получилось сменить папку. Попробуй другую.");
        }
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        // Does nothing when there is no view model or the folder is null or empty.
        if (ViewModel is not { InstallationFolder: { Length: > 0 } dir } page) return;

        try
        {
            // Creates the folder if it is missing so the file manager always gets an existing
            // path.
            System.IO.Directory.CreateDirectory(dir);

            // The folder is passed as one argument, so spaces in it are not split.
            System.Diagnostics.Process.Start(
                OperatingSystem.IsWindows() ? "explorer.exe"
                : OperatingSystem.IsMacOS() ? "open"
                : "xdg-open",
                new[] { dir });
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            ShowFolderError(page, "Не получилось сменить папку. Попробуй другую.");
        }
    }

    /// <summary>
    /// Queues an error toast titled with the localized "Error" string that dismisses itself after
    /// three seconds.
    /// </summary>
    private static void ShowFolderError(SettingsPageViewModel page, string message)
    {
        page.MainViewModel.Manager
            .CreateMessage(true, "#FF6B7A", page.LocalizationService.GetString("Error"), message)
            .Dismiss()
            .WithDelay(TimeSpan.FromSeconds(3))
            .Queue();
    }
}
