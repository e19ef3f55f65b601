/*
 * Checks in a headless Avalonia session, which the assembly attribute builds through
 * BuildAvaloniaApp, that the main window starts on the login page.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Gml.Launcher.Core;
using Gml.Launcher.Views.Pages;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Gml.Launcher.Tests.StartTests))]

namespace Gml.Launcher.Tests;

public class StartTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        LauncherAppBuilder.Build([]).UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void TheAppOpensTheMainWindowOnTheLoginPage()
    {
        var window = App.CreateMainWindow();
        window.Show();
        // Runs pending UI jobs so the visual tree exists before it is searched.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Single(window.GetVisualDescendants().OfType<LoginPageView>());
    }
}
