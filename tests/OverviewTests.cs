/*
 * Tests the overview, news, status, profile, balance and welcome screens in a headless Avalonia
 * app, building each one directly or through its view. Services are swapped through Splat's
 * Locator and the shared LauncherConfiguration.Current. Launch records the first launch request in
 * a TaskCompletionSource, so a test can await the request without starting a game. The news test
 * stops the host and moves an injected clock past the cache time to check that the feed is kept
 * and marked stale.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Backend.Stub;
using Gml.Client.Models;
using Gml.Launcher.Core;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.CaldaRio;
using Microsoft.AspNetCore.Builder;
using ReactiveUI;
using Splat;
using System.Reactive.Linq;
using Xunit;

namespace Gml.Launcher.Tests;

public class OverviewTests
{
    /// <summary>
    /// A minimal IScreen whose router the view models can navigate without a window.
    /// </summary>
    private sealed class Screen : IScreen { public RoutingState Router { get; } = new(); }

    private sealed class Launch : IMinecraftLaunchService
    {
        /// <summary>
        /// TrySetResult keeps only the first call, so later launches leave the recorded values
        /// unchanged.
        /// </summary>
        public readonly TaskCompletionSource<(string, ModpackLaunchConfig, bool)> Called = new();
        public Task<Process?> LaunchAsync(string username, ModpackLaunchConfig modpack, IProgress<LaunchProgress>? progress = null,
            CancellationToken cancellationToken = default, bool forceReinstall = false)
        {
            Called.TrySetResult((username, modpack, forceReinstall));
            // Returns no process, so nothing is started.
            return Task.FromResult<Process?>(null);
        }
        public string GetGameLogsDirectory() => string.Empty;
        public string GetDiagnosticsText() => string.Empty;
    }

    [AvaloniaFact]
    public async Task ReinstallOnTheOverviewLaunchesTheManifestModpackAfresh()
    {
        await using var backend = StubHost.Build(["--urls", "http://127.0.0.1:0"], Path.Combine(AppContext.BaseDirectory, "data.json"));
        await backend.StartAsync();
        var launch = new Launch();
        // These replace any earlier registrations of the two interfaces in the shared locator, so
        // the reinstall below reaches the recording Launch.
        Locator.CurrentMutable.RegisterConstant<IObvoTiaApiService>(new ObvoTiaApiService(new Uri(backend.Urls.First())));
        Locator.CurrentMutable.RegisterConstant<IMinecraftLaunchService>(launch);

        // The command is reached through the view's Model, so the view's link to the page is
        // exercised as well.
        var view = new HfOverviewView { DataContext = new OverviewPageViewModel(new Screen(), new AuthLauncherUser { Name = "Steve" }) };
        view.Model!.Page.ReinstallCommand.Execute(null);

        // WaitAsync fails the test after ten seconds if no launch was requested.
        var (user, modpack, fresh) = await launch.Called.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Reinstall must pass forceReinstall as true, together with the manifest's server address
        // and recommended memory.
        Assert.Equal(("Steve", "127.0.0.1", 2048, true), (user, modpack.ServerIp, modpack.RecommendedRamMb, fresh));
    }

    [Fact]
    public async Task NewsPageListsTheFeedAndKeepsItAsStaleWhenTheStandInIsDown()
    {
        // This is not wrapped in await using, because the test disposes the host partway through
        // to take it down.
        var backend = StubHost.Build(["--urls", "http://127.0.0.1:0"], Path.Combine(AppContext.BaseDirectory, "data.json"));
        await backend.StartAsync();
        LauncherConfiguration.Current.BackendUrl = backend.Urls.First();
        var now = DateTimeOffset.UtcNow;
        // The injected clock lets the test move time forward without waiting.
        var service = new NewsService(new HttpClient(), clock: () => now);
        var model = new HfNewsModel(new HfNewsPageViewModel(new Screen()), new HfServerInfoModel(null, service, newsLimit: HfNewsModel.Limit));

        await model.Info.LoadNewsAsync();
        Assert.Equal("Открытие сезона", Assert.Single(model.Info.News).Title);

        await backend.DisposeAsync();
        // Moving the clock on by CacheFor makes the cached feed due for a reload, and with the
        // host gone the load reports Stale.
        now += NewsService.CacheFor;
        Assert.True((await service.LoadAsync(HfNewsModel.Limit)).Stale);
        await model.Info.LoadNewsAsync();
        // With a stale feed, the model keeps the cached item and shows no news message.
        Assert.Equal(("Открытие сезона", false), (Assert.Single(model.Info.News).Title, model.Info.HasNewsMessage));
    }

    [Fact]
    public void StatusFeedReadsOnlineCountsAndPelenaElseNoData()
    {
        // A full payload maps status, online, maxPlayers and the pelena object's y and target into
        // the snapshot.
        Assert.Equal(new HfStatusSnapshot(HfStatusKind.Online, 12, 100, new HfPelena(10, 20)),
            HfStatusParser.Parse("""{"status":"online","online":12,"maxPlayers":100,"pelena":{"y":10,"target":20}}"""));
        // Upper-case OFFLINE still parses as Offline, and a payload without maxPlayers still
        // yields a snapshot.
        Assert.Equal(HfStatusKind.Offline, HfStatusParser.Parse("""{"status":"OFFLINE","online":3}""").Kind);
        // Empty text, an array, broken JSON, an unknown status and a missing status each return
        // the shared NoData instance, checked by reference.
        Assert.All(new[] { "", "[]", "{", """{"status":"MAINTENANCE"}""", """{"online":1}""" },
            json => Assert.Same(HfStatusSnapshot.NoData, HfStatusParser.Parse(json)));
    }

    [AvaloniaFact]
    public async Task ProfileLogoutForgetsTheUserAndReturnsToTheLoginPage()
    {
        var main = new Gml.Launcher.ViewModels.MainWindowViewModel();
        var user = new AuthLauncherUser { Name = "Alex", IsAuth = true };
        // Subscribe makes the navigation run, and the model is then built from the router's
        // current page.
        main.Router.Navigate.Execute(new ProfilePageViewModel(main, user, null!, null)).Subscribe();
        var model = new Gml.Launcher.ViewModels.CaldaRio.HfProfileModel((ProfilePageViewModel)main.Router.GetCurrentViewModel()!);
        Assert.Equal("Alex", model.Nick);

        await model.LogoutCommand.Execute();
        // After logout, the stack holds only a LoginPageViewModel.
        Assert.IsType<LoginPageViewModel>(Assert.Single(main.Router.NavigationStack));
    }

    [AvaloniaFact]
    public async Task TheBalanceShowsADashWhileTheNetworkIsDown()
    {
        // Every connection attempt throws, so each request fails before reaching any host.
        using var down = new HttpClient(new SocketsHttpHandler { ConnectCallback = (_, _) => throw new HttpRequestException("down") });
        LauncherConfiguration.Current.BackendUrl = "http://127.0.0.1:1/";
        // With refresh set to false, the test performs the load itself through the single
        // RefreshAsync below.
        using var balance = new AccountBalancePresentation(new AuthLauncherUser { Name = "Steve" }, down, refresh: false);
        await balance.RefreshAsync();
        // A failed load shows an em dash instead of an amount.
        Assert.Equal("—", balance.Display);
    }

    [AvaloniaFact]
    public async Task TheWelcomeAskedForAgainTicksTheVersionSelectedSince()
    {
        var page = new OverviewPageViewModel(new Screen(), new AuthLauncherUser { Name = "Steve" });
        // The delay and RunJobs let the page's queued startup work run before the profiles are
        // replaced.
        await Task.Delay(100);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        page.ListViewModel.Profiles = [new Gml.Dto.Profile.ProfileReadDto { Name = "A" }, new Gml.Dto.Profile.ProfileReadDto { Name = "B" }];
        page.ListViewModel.SelectedProfile = page.ListViewModel.Profiles[0];
        var picker = new HfVersionPicker(page, null, null);
        var welcome = new HfWelcomeModel(picker, null);
        using var pickerRunning = picker.Start();
        using var welcomeRunning = welcome.Start();
        // Asks for the welcome again, runs the queued UI work and returns the name of the one
        // column marked chosen.
        string Ticked()
        {
            HfWelcomeRequest.Ask();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            return welcome.Columns.Single(c => c.IsChosen).Card.GmlName;
        }

        Assert.Equal("A", Ticked());
        // Choosing B and pressing Go selects B on the page.
        await welcome.ChooseCommand.Execute(welcome.Columns.Single(c => c.Card.GmlName == "B"));
        await welcome.GoCommand.Execute();
        Assert.Equal("B", page.ListViewModel.SelectedProfile.Name);
        // Selecting A in the picker afterwards must be what the next welcome shows as ticked, not
        // the B chosen in the welcome.
        await picker.SelectCommand.Execute(picker.Versions.Single(c => c.GmlName == "A"));
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal("A", Ticked());
    }
}
