/*
 * Drives the navigation shell from the router's current view model. Start subscribes Show on the
 * main thread scheduler; Show maps each page to a section, sets one flag per section and hides the
 * shell for Hidden. It also tracks the home overview page, and when its reference changes it
 * resets the nickname and loads the skin face in the background. A finished face is applied only
 * if that home page is still current.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;
using Splat;

namespace Gml.Launcher.ViewModels.CaldaRio;

public sealed partial class HfShellModel : ReactiveObject
{
    private readonly MainWindowViewModel _main;
    private readonly ISkinService? _skins;
    /// <summary>
    /// Home page whose nickname and face are shown; it lets Show skip reloads and lets
    /// LoadFaceAsync discard stale results.
    /// </summary>
    private OverviewPageViewModel? _home;

    public HfShellModel(MainWindowViewModel main, ISkinService? skins = null)
    {
        _main = main;
        _skins = skins ?? Locator.Current.GetService<ISkinService>();

        GoPlayCommand = ReactiveCommand.Create(() => Go(HfSection.Play));
        GoNewsCommand = ReactiveCommand.Create(() => Go(HfSection.News));
        GoSettingsCommand = ReactiveCommand.Create(() => Go(HfSection.Settings));
        GoProfileCommand = ReactiveCommand.Create(() => Go(HfSection.Profile));
        OpenLinkCommand = ReactiveCommand.Create<string>(HfSession.OpenLink);
    }

    [Reactive] public partial HfSection Section { get; private set; }

    [Reactive] public partial bool IsShown { get; private set; }

    [Reactive] public partial bool IsPlay { get; private set; }

    [Reactive] public partial bool IsNews { get; private set; }

    [Reactive] public partial bool IsSettings { get; private set; }

    [Reactive] public partial bool IsProfile { get; private set; }

    [Reactive] public partial string Nick { get; private set; } = string.Empty;

    [Reactive] public partial Bitmap? Face { get; private set; }

    public ReactiveCommand<Unit, Unit> GoPlayCommand { get; }

    public ReactiveCommand<Unit, Unit> GoNewsCommand { get; }

    public ReactiveCommand<Unit, Unit> GoSettingsCommand { get; }

    public ReactiveCommand<Unit, Unit> GoProfileCommand { get; }

    public ReactiveCommand<string, Unit> OpenLinkCommand { get; }

    public IDisposable Start() =>
        _main.Router.CurrentViewModel
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(Show);

    public void Go(HfSection section) => HfNav.Show(_main, section);

    private void Show(IRoutableViewModel? page)
    {
        var section = HfNav.SectionOf(page);
        Section = section;
        IsShown = section != HfSection.Hidden;
        IsPlay = section == HfSection.Play;
        IsNews = section == HfSection.News;
        IsSettings = section == HfSection.Settings;
        IsProfile = section == HfSection.Profile;

        var home = HfNav.Home(_main.Router);
        // Navigating between sections with the same home page keeps the face without loading it
        // again.
        if (ReferenceEquals(home, _home))
        {
            return;
        }
        _home = home;
        Nick = home?.User.Name ?? string.Empty;
        // Cleared first so the previous player's face is not shown while the new one loads.
        Face = null;
        if (home is not null)
        {
            // Fire-and-forget; LoadFaceAsync catches its own exceptions.
            _ = LoadFaceAsync(home);
        }
    }

    private async Task LoadFaceAsync(OverviewPageViewModel home)
    {
        if (_skins is null)
        {
            return;
        }

        try
        {
            var skin = await _skins.GetAsync(home.User.Uuid);
            // The face is cut out on the thread pool, keeping image work off the UI thread.
            var face = await Task.Run(() => HfSkinImages.Face(skin.Png, 4));

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // If the home page changed while loading, this face belongs to another player and
                // is dropped.
                if (!ReferenceEquals(home, _home))
                {
                    return;
                }
                using var stream = new System.IO.MemoryStream(face);
                Face = new Bitmap(stream);
            });
        }
        catch (Exception exception)
        {
            // Failures are reported to Sentry, and Face stays null.
            SentrySdk.CaptureException(exception);
        }
    }
}
