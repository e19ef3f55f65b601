using Gml.Launcher.Core.Services;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels.Base;

/// <summary>
/// A page shown by the main window's router; the localization service comes from the caller or
/// the locator.
/// </summary>
public abstract class PageViewModelBase(IScreen screen, ILocalizationService? localizationService = null)
    : ViewModelBase, IRoutableViewModel
{
    public IScreen HostScreen { get; } = screen;
    public string UrlPathSegment => GetType().Name;
    public ILocalizationService? LocalizationService { get; } =
        localizationService ?? Locator.Current.GetService<ILocalizationService>();
}
