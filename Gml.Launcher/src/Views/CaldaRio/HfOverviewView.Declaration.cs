using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.CaldaRio;

/// <summary>
/// Обзор.
/// </summary>
public partial class HfOverviewView : HfPageView<OverviewPageViewModel, HfOverviewModel>;
