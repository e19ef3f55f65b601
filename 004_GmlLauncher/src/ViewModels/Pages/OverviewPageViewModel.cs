using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.Components;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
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
        BackendIsActive = Locator.Current.GetService<IBackendChecker>() is not { IsOffline: true };
        IsModsButtonVisible = BackendIsActive;
    }

    public MainWindowViewModel MainViewModel => (MainWindowViewModel)HostScreen;
    public ILauncherUser User { get; }
    public ListViewModel ListViewModel { get; } = new();

    [Reactive] public partial bool IsProcessing { get; set; }
    [Reactive] public partial bool BackendIsActive { get; set; }
    [Reactive] public partial bool IsModsButtonVisible { get; set; }

    public ICommand ReinstallCommand { get; }
}
