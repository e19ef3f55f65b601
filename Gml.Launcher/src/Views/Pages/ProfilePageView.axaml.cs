using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.CaldaRio;

namespace Gml.Launcher.Views.Pages;

/// <summary>The profile page: the player's nick, skin figure and logout.</summary>
public partial class ProfilePageView : HfPageView<ProfilePageViewModel, HfProfileModel>
{
    public ProfilePageView() => InitializeComponent();

    protected override HfProfileModel CreateModel(ProfilePageViewModel page) => new(page);
}
