/*
 * Picks the page view for each page view model, so ReactiveUI routing can show whichever view
 * model is navigated to.
 */
using System;
using ReactiveUI;
using Splat;
using Gml.Launcher.Views;
using Gml.Launcher.Views.CaldaRio;
using Gml.Launcher.Views.Pages;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Core.Helpers;

public class AppViewLocator : IViewLocator, IEnableLogger
{
    /// <summary>
    /// Matches on the view model's runtime type and builds a new view on every call, with the view
    /// model as its DataContext. The contract is ignored, and an unlisted type throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public IViewFor ResolveView<T>(T viewModel, string? contract = null) => viewModel switch
    {
        ModsPageViewModel => new ModsPageView { DataContext = viewModel },
        OverviewPageViewModel => new HfOverviewView { DataContext = viewModel },
        ObvoTiaLauncherPageViewModel => new ObvoTiaLauncherPageView { DataContext = viewModel },
        ProfilePageViewModel => new ProfilePageView { DataContext = viewModel },
        SettingsPageViewModel => new HfSettingsView { DataContext = viewModel },
        LoginPageViewModel => new LoginPageView { DataContext = viewModel },
        _ => throw new ArgumentOutOfRangeException(nameof(viewModel))
    };
}
