using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Gml.Launcher.Assets;
using Gml.Launcher.Core;

namespace Gml.Launcher.Views.Components;

/// <summary>The site and community links; a click hands the address to <see cref="OpenLinkCommand"/>.</summary>
public class HomeLinks : StackPanel
{
    public static readonly StyledProperty<ICommand?> OpenLinkCommandProperty =
        AvaloniaProperty.Register<HomeLinks, ICommand?>(nameof(OpenLinkCommand));

    public HomeLinks()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        foreach (var (text, url) in new[]
                 {
                     ("Сайт", LauncherConfiguration.Current.WebsiteUrl),
                     ("Discord", IxmeRixLinks.Discord),
                     ("Telegram", IxmeRixLinks.Telegram)
                 })
        {
            var button = new Button { Content = text, Classes = { "Nav" } };
            button.Click += (_, _) => OpenLinkCommand?.Execute(url);
            Children.Add(button);
        }
    }

    public ICommand? OpenLinkCommand
    {
        get => GetValue(OpenLinkCommandProperty);
        set => SetValue(OpenLinkCommandProperty, value);
    }
}
