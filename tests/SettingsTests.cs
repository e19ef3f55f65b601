/*
 * Checks that memory and folder settings flow from SettingsPageViewModel, HfSettingsModel and the
 * headless main window into SettingsService. From there they must reach JvmPresets and the
 * launcher page's RAM label. Open builds a page over in-memory storage and navigates to it, so
 * going back can be seen emptying the router. Each save is observed through SettingsChanged.
 */
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.Views.CaldaRio;
using Gml.Launcher.Views.CaldaRio.Controls;
using Gml.Launcher.Models.ObvoTia;
using ReactiveUI;
using Xunit;

namespace Gml.Launcher.Tests;

public class SettingsTests
{
    /// <summary>
    /// The page and the settings service share one storage, and both use the real SystemService.
    /// </summary>
    private static (MainWindowViewModel Main, SettingsService Settings, SettingsPageViewModel Page) Open()
    {
        var system = new SystemService();
        var storage = new MemoryStorageService();
        var settings = new SettingsService(storage, system);
        var main = new MainWindowViewModel();
        var page = new SettingsPageViewModel(main, null, settings, null!, system, storage);
        main.Router.Navigate.Execute(page).Subscribe();
        return (main, settings, page);
    }

    [Fact]
    public void MovingTheRamSliderSavesItAndTheLaunchGetsThatMemory()
    {
        var (main, settings, page) = Open();
        SettingsInfo? changed = null;
        settings.SettingsChanged += s => changed = s;

        // Dynamic RAM is turned off first, so the manual value below is the one that counts.
        page.DynamicRamValue = false;
        page.RamValue = 2048;
        // Going back pops the only page from the router.
        page.GoBackCommand.Execute(null);

        Assert.Equal(2048, changed!.RamValue);
        Assert.False(changed.IsDynamicRam);
        Assert.Empty(main.Router.NavigationStack);
        // With manual RAM, Resolve passes the saved 2048 through as the maximum.
        Assert.Equal(2048, JvmPresets.Resolve(changed, 0, 16384).MaximumRamMb);
        // With the PC's memory unknown, a manual value under the floor launches with 512 MB.
        Assert.Equal(512, JvmPresets.Resolve(new SettingsInfo { IsDynamicRam = false, RamValue = 300 }, 0, 0).MaximumRamMb);
    }

    [Fact]
    public void RamStaysInBoundsAndAnUnusableFolderIsRefused()
    {
        var (_, settings, page) = Open();
        // Values past either end are clamped before saving: MaxRamValue plus 100000 is saved as
        // MaxRamValue, and 1 is saved as MinRamValue.
        page.RamValue = page.MaxRamValue + 100_000;
        Assert.Equal(page.MaxRamValue, settings.GetSettings().Result.RamValue);
        page.RamValue = 1;
        Assert.Equal(page.MinRamValue, settings.GetSettings().Result.RamValue);

        // GetTempFileName creates a file, so the chosen folder path is an existing file, and
        // ChangeFolder throws an IOException or a subtype of it.
        var file = Path.GetTempFileName();
        page.InstallationFolder = file;
        Assert.ThrowsAny<IOException>(page.ChangeFolder);
    }

    [AvaloniaFact]
    public void SettingsOpenFromTheLauncherPageAndTheBackControlReturnsWithTheNewMemory()
    {
        // Runs the full window, so the back button is pressed with pointer input.
        var window = App.CreateMainWindow();
        window.Show();
        var screen = (MainWindowViewModel)window.DataContext!;
        // A closing signal handed to the launcher page, which the test raises at the end.
        var closed = new System.Reactive.Subjects.Subject<bool>();
        var launcher = new ObvoTiaLauncherPageViewModel(screen, new ObvoTiaSession { Username = "Steve" }, closed,
            settingsService: new SettingsService(new MemoryStorageService(), new SystemService()));
        screen.Router.Navigate.Execute(launcher).Subscribe();
        launcher.OpenSettingsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var view = Assert.Single(window.GetVisualDescendants().OfType<HfSettingsView>());
        var model = Assert.IsType<HfSettingsModel>(view.DataContext);
        model.Ram = 3072;
        // The click lands at the centre of the button named Back, translated into window
        // coordinates, so hit testing has to find that button.
        var back = view.GetVisualDescendants().OfType<HfButton>().Single(b => b.Name == "Back");
        var at = back.TranslatePoint(new Point(back.Bounds.Width / 2, back.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // RunJobs lets the navigation queued by the click run before the asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.Same(launcher, screen.Router.GetCurrentViewModel());
        // The 3072 MB chosen on the settings screen appears as 3 GB on the launcher page.
        Assert.Equal("3 GB RAM", launcher.AllocatedRamLabel);
        closed.OnNext(true);
    }

    [Fact]
    public void TheSettingsScreenMovesRamThroughThePage()
    {
        var (_, settings, page) = Open();
        var screen = new HfSettingsModel(page);
        // Start links the screen model to the page until it is disposed.
        using var running = screen.Start();
        SettingsInfo? changed = null;
        settings.SettingsChanged += s => changed = s;

        // 1536 MB is written through to the page and saved, and shown as 1.5 in gigabytes.
        screen.Ram = 1536;

        Assert.Equal(1536, page.RamValue);
        Assert.Equal(1536, changed!.RamValue);
        Assert.Equal("1.5 ГБ", screen.RamText);
    }
}
