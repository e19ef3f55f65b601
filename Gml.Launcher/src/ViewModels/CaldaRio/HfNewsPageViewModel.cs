/*
 * Plain navigation page for the news section; HfNav recognises it by its type.
 */
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// Страница «Новости» в стеке навигации.
/// </summary>
public sealed class HfNewsPageViewModel : PageViewModelBase
{
    public HfNewsPageViewModel(IScreen screen) : base(screen) { }
}
