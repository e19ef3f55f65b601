/*
 * Backs the main page. On construction it records whether the backend is online, wires Play and
 * Reinstall to one launch routine, and starts loading the profile list without awaiting it. Both
 * commands are disabled while IsProcessing is true. A launch fetches the manifest, turns it into a
 * launch config, and runs the launch service with progress bound to Headline, Description and
 * LoadingPercentage. It then waits for the game to exit. Errors become a toast and a Sentry
 * report, and the progress fields are reset afterwards.
 */
using System.Reactive;
using System.Threading;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Dto.Profile;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Components;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;
using Splat;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// The main page of the second-version screens: the signed-in player, the profiles to play and
/// whether a launch is running.
/// </summary>
public partial class OverviewPageViewModel : PageViewModelBase
{
    public OverviewPageViewModel(IScreen screen, ILauncherUser user) : base(screen)
    {
        User = user;
        // A missing checker counts as online; only a checker that reports offline clears the flag.
        BackendIsActive = Locator.Current.GetService<IBackendChecker>() is not { IsOffline: true };
        IsModsButtonVisible = BackendIsActive;

        var idle = this.WhenAnyValue(x => x.IsProcessing, busy => !busy);
        PlayCommand = ReactiveCommand.CreateFromTask(() => LaunchAsync(forceReinstall: false), idle);
        ReinstallCommand = ReactiveCommand.CreateFromTask(() => LaunchAsync(forceReinstall: true), idle);
        // This is not awaited. Failures are caught inside and only reported, leaving Profiles
        // unset.
        _ = LoadProfilesAsync();
    }

    /// <summary>
    /// The cast throws if the host screen is any IScreen other than the main window.
    /// </summary>
    public MainWindowViewModel MainViewModel => (MainWindowViewModel)HostScreen;
    public ILauncherUser User { get; }
    public ListViewModel ListViewModel { get; } = new();

    [Reactive] public partial bool IsProcessing { get; set; }
    [Reactive] public partial bool BackendIsActive { get; set; }
    [Reactive] public partial bool IsModsButtonVisible { get; set; }

    /// <summary>Step of the running launch, as the launch service reports it.</summary>
    [Reactive] public partial int? LoadingPercentage { get; set; }
    [Reactive] public partial string Headline { get; set; } = string.Empty;
    [Reactive] public partial string Description { get; set; } = string.Empty;

    public ICommand PlayCommand { get; }
    public ICommand ReinstallCommand { get; }
    public ReactiveCommand<string, Unit> OpenUrlCommand { get; } = ReactiveCommand.Create<string>(HfSession.OpenLink);

    /// <summary>
    /// The service is looked up on each use and throws when none is registered.
    /// </summary>
    private static IObvoTiaApiService Api => Locator.Current.GetService<IObvoTiaApiService>()
        ?? throw new ServiceNotFoundException(typeof(IObvoTiaApiService));

    /// <summary>The one profile this launcher plays: the modpack of the manifest.</summary>
    private async Task LoadProfilesAsync()
    {
        try
        {
            var manifest = await Api.GetModpackManifestAsync();
            // The list always holds exactly one profile, built from the manifest's name, game
            // version and recommended RAM.
            ListViewModel.Profiles = [new ProfileReadDto { Name = manifest.Name, DisplayName = manifest.Name, GameVersion = manifest.MinecraftVersion, RecommendedRamMb = manifest.RecommendedRamMb }];
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }
    }

    private async Task LaunchAsync(bool forceReinstall)
    {
        var launchService = Locator.Current.GetService<IMinecraftLaunchService>()
            ?? throw new ServiceNotFoundException(typeof(IMinecraftLaunchService));
        try
        {
            IsProcessing = true;
            // The manifest is fetched again for each launch instead of reusing the one loaded for
            // the list.
            var modpack = ObvoTiaLauncherPageViewModel.ToLaunchConfig(await Api.GetModpackManifestAsync());
            // Progress captures the current synchronization context, so when it is created on the
            // UI thread the property updates run there.
            var progress = new Progress<LaunchProgress>(p =>
            {
                Headline = p.Headline;
                Description = p.Description;
                LoadingPercentage = p.Percentage;
            });
            // No cancellation is passed. A null process skips the wait, and a started one is
            // disposed after it exits.
            using var process = await launchService.LaunchAsync(User.Name, modpack, progress, CancellationToken.None, forceReinstall);
            // The page stays busy until the game exits, so a second launch cannot start.
            if (process != null) await process.WaitForExitAsync();
        }
        catch (Exception e)
        {
            ShowError("Error", e.Message);
            SentrySdk.CaptureException(e);
        }
        finally
        {
            // The reset runs after success, error or game exit alike.
            IsProcessing = false;
            LoadingPercentage = null;
            Headline = string.Empty;
            Description = string.Empty;
        }
    }
}
