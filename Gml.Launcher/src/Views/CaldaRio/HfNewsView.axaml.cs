/*
 * Code-behind for the news page: loads its markup and supplies the model the base page view binds
 * to.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.ViewModels.CaldaRio;

namespace Gml.Launcher.Views.CaldaRio;

public partial class HfNewsView : HfPageView<HfNewsPageViewModel, HfNewsModel>
{
    public HfNewsView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Wraps the page view model; the markup reads posts and flags through the model's Page member.
    /// </summary>
    protected override HfNewsModel CreateModel(HfNewsPageViewModel page) => new HfNewsModel(page, null);
}
