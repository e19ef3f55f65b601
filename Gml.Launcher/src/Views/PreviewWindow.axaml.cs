/*
 * Shows the launcher's dashboard and login views filled with fixed sample data. When the process
 * is started with the --render-preview argument, it saves PNG snapshots of several view states and
 * then exits. The constructor loads the XAML, gives the child controls sample data, and makes the
 * login form inert. ShowOverview and ShowLogin switch between the two panels. RenderPreview runs
 * once the window opens: it checks the layout, captures each state through Export, and shuts the
 * application down with an exit code that reports success or failure.
 */
using System;
using System.IO;
using System.Reactive;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Rendering.Composition;
using Avalonia.VisualTree;
using Gml.Dto.Profile;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Components;
using Gml.Launcher.Views.Components;
using Gml.Launcher.Views.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views;

public partial class PreviewWindow : Window
{
    public PreviewWindow()
    {
        // Must run first, because every FindControl call below looks up names defined in the
        // loaded XAML.
        AvaloniaXamlLoader.Load(this);

        this.FindControl<HomeLinks>("PreviewLinks").OpenLinkCommand = ReactiveCommand.Create<string>(Open);
        // The petal animation starts only after the window has opened; ShowOverview and ShowLogin
        // turn it on and off later.
        Opened += (_, _) => this.FindControl<WorkspaceScenery>("OverviewScenery").SetPetalsActive(true);

        var account = this.FindControl<AccountMenu>("PreviewAccount");
        account.Identity = new PlayerIdentityPresentation("Игрок telrivan", false);
        // This one profile is both the sidebar's only entry and its selection.
        var profile = new ProfileReadDto
        {
            Name = "TelrivanModded1211",
            DisplayName = "telrivan - modded",
            GameVersion = "1.21.1"
        };
        account.Head = SkinPresentation.CreateHead(SkinPresentation.DefaultSkin());
        this.FindControl<ServerStatusBadge>("PreviewServerStatus").DataContext = new GameServerStatusViewModel();
        this.FindControl<SidebarComponent>("PreviewSidebar").ListViewModel = new ListViewModel
        {
            Profiles = [profile],
            SelectedProfile = profile
        };
        var login = this.FindControl<LoginPageView>("LoginPanel");
        login.FindControl<TextBox>("AccessKeyBox").IsReadOnly = true;
        var signIn = login.FindControl<Button>("SignInButton");
        // Clearing the stored values first drops any binding or style value, so the button stays
        // clickable but has no command to run.
        signIn.ClearValue(Button.CommandProperty);
        signIn.Command = null;
        signIn.ClearValue(InputElement.IsEnabledProperty);
        signIn.IsEnabled = true;

        // The setup notice is filled only when the configuration reports an error.
        if (LauncherConfiguration.Error is { } error)
        {
            this.FindControl<TextBlock>("SetupNotice").Text = error;
        }

        if (Environment.GetCommandLineArgs().Contains("--render-preview"))
        {
            // Added after the petals handler, so it runs after that handler when the window opens.
            Opened += RenderPreview;
        }
    }

    private void ShowOverview(object? sender, RoutedEventArgs e)
    {
        this.FindControl<Grid>("OverviewPanel").IsVisible = true;
        this.FindControl<WorkspaceScenery>("OverviewScenery").SetPetalsActive(true);
        this.FindControl<LoginPageView>("LoginPanel").IsVisible = false;
    }

    private void ShowLogin(object? sender, RoutedEventArgs e)
    {
        this.FindControl<Grid>("OverviewPanel").IsVisible = false;
        this.FindControl<WorkspaceScenery>("OverviewScenery").SetPetalsActive(false);
        this.FindControl<LoginPageView>("LoginPanel").IsVisible = true;
    }

    private static void Open(string url)
    {
        // UseShellExecute lets the operating system open the URL with its default handler.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// This is async void because it is an event handler, so every failure is caught here. The
    /// finally block always shuts down: exit code 0 when every capture succeeds, 1 after any
    /// exception.
    /// </summary>
    private async void RenderPreview(object? sender, EventArgs e)
    {
        var exitCode = 0;
        try
        {
            var output = System.IO.Path.Combine(AppContext.BaseDirectory, "preview");
            Directory.CreateDirectory(output);
            // The delays give layout and rendering time to settle before each capture.
            await Task.Delay(450);
            var sidebar = this.FindControl<SidebarComponent>("PreviewSidebar");
            var action = this.FindControl<ServerInfo>("PreviewGame").GetVisualDescendants().OfType<Button>()
                .Single(button => button.Classes.Contains("GameAction"));
            // Layout check: the sidebar must contain exactly 5 buttons and the action button must
            // be at least 130 wide, or the run fails with exit code 1.
            if (sidebar.GetVisualDescendants().OfType<Avalonia.Controls.Button>().Count() != 5
                || action.Bounds.Width < 130)
            {
                throw new InvalidOperationException("The dashboard controls did not lay out.");
            }
            await Export(System.IO.Path.Combine(output, "overview.png"));

            // The progress bar is visible only for the overview-update capture.
            this.FindControl<Components.ProgressBar>("PreviewUpdateProgress").IsVisible = true;
            await Task.Delay(100);
            await Export(Path.Combine(output, "overview-update.png"));
            this.FindControl<Components.ProgressBar>("PreviewUpdateProgress").IsVisible = false;

            ShowLogin(null, new RoutedEventArgs());
            var login = this.FindControl<LoginPageView>("LoginPanel");
            var signIn = login.FindControl<Button>("SignInButton");
            // An empty command gives the button its normal enabled look for the login captures.
            signIn.Command = ReactiveCommand.Create(() => { });
            signIn.IsEnabled = true;
            await Task.Delay(140);
            await Export(Path.Combine(output, "login.png"));
            login.FindControl<TextBox>("AccessKeyBox").Focus();
            await Task.Delay(100);
            await Export(Path.Combine(output, "login-focus.png"));

            // The last two captures use the window's minimum size.
            Width = MinWidth;
            Height = MinHeight;
            await Task.Delay(150);
            await Export(Path.Combine(output, "login-minimum.png"));
            ShowOverview(null, new RoutedEventArgs());
            await Task.Delay(150);
            await Export(Path.Combine(output, "overview-minimum.png"));
            // Reached only if all six captures succeed.
            File.WriteAllText(Path.Combine(output, "verification.txt"),
                "Dashboard, login and minimum-size views rendered.");
        }
        catch (Exception exception)
        {
            exitCode = 1;
            // The error report goes to the base directory, not to the preview folder.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "preview-error.txt"), exception.ToString());
        }
        finally
        {
            (Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)!.Shutdown(exitCode);
        }
    }

    private async Task Export(string path)
    {
        // Snapshots PreviewRoot's composition visual at scale 1 and saves it to the given path as
        // a PNG.
        var visual = ElementComposition.GetElementVisual(this.FindControl<Grid>("PreviewRoot"))!;
        using var bitmap = await visual.Compositor.CreateCompositionVisualSnapshot(visual, 1);
        bitmap.Save(path);
    }
}
