/*
 * Tests sign-in against StubHost. InitializeAsync gives each test a new host on a free loopback
 * port, and DisposeAsync shuts it down. UI tests drive LoginPageViewModel and the headless main
 * window and poll with Until, which runs queued UI jobs between probes. API tests call
 * ObvoTiaApiService directly for key checks, key reuse, refused keys and the device binding flow.
 * Password sign-in goes through GmlClientManager wrapped by HfAuthGuard and registered in Splat's
 * locator.
 */
using Backend.Stub;
using Microsoft.AspNetCore.Builder;
using Gml.Launcher.Core.Services;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.CaldaRio;
using ReactiveUI;
using Splat;
using Xunit;

namespace Gml.Launcher.Tests;

public class SignInTests : IAsyncLifetime
{
    private WebApplication _backend = null!;
    private Uri _uri = null!;

    public async Task InitializeAsync()
    {
        // Port 0 in --urls lets the host pick a free port, and _uri is read back from its Urls.
        _backend = StubHost.Build(["--urls", "http://127.0.0.1:0"],
            Path.Combine(AppContext.BaseDirectory, "data.json"));
        await _backend.StartAsync();
        _uri = new Uri(_backend.Urls.First());
    }

    public Task DisposeAsync() => _backend.DisposeAsync().AsTask();

    [AvaloniaFact]
    public async Task TheLoginPageSignsInWithAKeyAndLogoutReturnsToIt()
    {
        var api = new ObvoTiaApiService(_uri);
        var main = new MainWindowViewModel();
        var storage = new MemoryStorageService();
        main.Router.Navigate.Execute(new LoginPageViewModel(main, main.OnClosed, api, storage, new SystemService(),
            new BackendChecker(api))).Subscribe();
        var login = (LoginPageViewModel)main.Router.GetCurrentViewModel()!;

        login.AccessKey = "BLZ-TEST-0001-AAAA";
        // The command runs asynchronously, so the test polls for the launcher page instead of
        // asserting at once.
        login.LoginCommand.Execute(null);
        var page = await Until(() => main.Router.GetCurrentViewModel() as ObvoTiaLauncherPageViewModel);
        Assert.Equal("Steve", page.Session.Username);

        // After logout, the router's current page must be the login page again.
        page.LogoutCommand.Execute(null);
        await Until(() => main.Router.GetCurrentViewModel() as LoginPageViewModel);
    }

    [AvaloniaFact]
    public async Task PastingAKeyFillsTheKeyBoxWithItTrimmedOnce()
    {
        var window = App.CreateMainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(b => b.Name == "AccessKeyBox");
        // The spaces around the key test that pasting trims them.
        await window.Clipboard!.SetTextAsync("  BLZ-TEST-0001-AAAA  ");
        box.Focus();
        // Ctrl+V is sent as a physical key press to the focused box.
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);
        // Waits until the box holds text, then gives any follow-up handling a moment; the assert
        // expects the trimmed key exactly once.
        await Until(() => box.Text is { Length: > 0 } ? box : null);
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("BLZ-TEST-0001-AAAA", box.Text);
    }

    /// <summary>
    /// Polls up to 200 times with 25 ms between tries, about five seconds in all, running queued UI
    /// jobs before each probe. If the probe never returns a value, it throws a TimeoutException
    /// carrying the type name.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            await Task.Delay(25);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    [Fact]
    public async Task AKeySignsInOnceAndRestoresOnlyOnItsBoard()
    {
        var api = new ObvoTiaApiService(_uri);
        // A lower-case key with surrounding spaces is accepted as the upper-case key.
        var first = await api.VerifyKeyAsync(" blz-test-0001-aaaa ", "BOARD-1");
        Assert.True(first.Success);
        Assert.Equal("Steve", first.Username);

        // Using the key again on the same board returns KEY_USED with the board and no error,
        // while another board gets KEY_USED with an error.
        var again = await api.VerifyKeyAsync("BLZ-TEST-0001-AAAA", "BOARD-1");
        Assert.Equal(("KEY_USED", "BOARD-1", null), (again.Code, again.MotherboardId, again.Error));
        var other = await api.VerifyKeyAsync("BLZ-TEST-0001-AAAA", "BOARD-2");
        Assert.Equal("KEY_USED", other.Code);
        Assert.NotNull(other.Error);
    }

    [Fact]
    public async Task UnknownExpiredAndBlockedKeysAreRefusedWithTheirCodes()
    {
        var api = new ObvoTiaApiService(_uri);
        Assert.Equal("KEY_NOT_FOUND", (await api.VerifyKeyAsync("BLZ-NOPE", "B")).Code);
        Assert.Equal("SUBSCRIPTION_EXPIRED", (await api.VerifyKeyAsync("BLZ-TEST-0004-DDDD", "B")).Code);
        var blocked = await api.VerifyKeyAsync("BLZ-TEST-0003-CCCC", "B");
        Assert.True(blocked.Blocked);
        Assert.Equal("Нарушение правил", blocked.Error);
        // BackendIsActive is true for the running host and false for an address on port 1.
        Assert.True(await new BackendChecker(api).BackendIsActive());
        Assert.False(await new BackendChecker(new ObvoTiaApiService(new Uri("http://127.0.0.1:1/"))).BackendIsActive());
    }

    [Fact]
    public async Task DeviceBindingIsConfirmedOnItsPageWithTheAccountKey()
    {
        var api = new ObvoTiaApiService(_uri);
        // Starting a binding returns a session that reports pending until its verification page is
        // posted.
        var session = await api.StartDeviceBindingAsync("BOARD-9", "PC");
        Assert.Equal("pending", (await api.GetDeviceBindingStatusAsync(session)).State);

        using var http = new HttpClient();
        // Confirmation is a form post of the key to the session's VerificationPath, resolved
        // against the host address, after which the status is bound to that key's user.
        var confirm = await http.PostAsync(new Uri(_uri, session.VerificationPath),
            new FormUrlEncodedContent([new("key", "BLZ-TEST-0002-BBBB")]));
        confirm.EnsureSuccessStatusCode();
        var status = await api.GetDeviceBindingStatusAsync(session);
        Assert.Equal(("bound", "Alex"), (status.State, status.Username));
    }

    [AvaloniaFact]
    public async Task PasswordSignInRefusesBlanksAsksForTheCodeAndOpensTheOverview()
    {
        // The wrapped client manager is registered in the shared locator so the login page below
        // can resolve it.
        Locator.CurrentMutable.RegisterConstant(HfAuthGuard.Wrap(new GmlClientManager(_uri)));
        var api = new ObvoTiaApiService(_uri);
        var main = new MainWindowViewModel();
        var page = new LoginPageViewModel(main, main.OnClosed, api, new MemoryStorageService(), new SystemService(),
            new BackendChecker(api)) { Login = "alex" };

        // Signing in with a login but no password is refused with the asserted message.
        page.LoginCmd.Execute(null);
        Assert.Equal("Введи ник или почту и пароль.", (await Until(() => page.Errors.FirstOrDefault())));
        page.Password = "wrong";
        page.LoginCmd.Execute(null);
        // A wrong password yields an error that begins with the asserted prefix.
        await Until(() => page.Errors.FirstOrDefault(e => e.StartsWith("Неверн")));
        page.Password = "alex-pass";
        page.LoginCmd.Execute(null);
        // The correct password asks for a second-factor code instead of signing in.
        await Until(() => page.Is2FaVisible ? page : null);
        page.TwoFactorCode = "123456";
        // Confirming the code opens OverviewPageViewModel for the user Alex.
        page.ConfirmCodeCommand.Execute(null);
        var home = await Until(() => main.Router.GetCurrentViewModel() as OverviewPageViewModel);
        Assert.Equal("Alex", home.User.Name);
    }
}
