using Gml.Client.Interfaces;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>The player's profile page: who is signed in, over the main page.</summary>
public class ProfilePageViewModel(IScreen screen, ILauncherUser launcherUser, IGmlClientManager gmlManager,
    ISystemService? systemService) : PageViewModelBase(screen)
{
    public MainWindowViewModel MainViewModel => (MainWindowViewModel)HostScreen;
    public ILauncherUser LauncherUser { get; } = launcherUser;
}
