/*
 * Builds the overview page's cards in code, not markup. Static templates create a one-row,
 * three-column grid, a version stack and one card per item. Each card is an HfButton bound to the
 * news card's Source, Date, Title and Text. Clicking a card passes the item to Info.OpenNewsCommand,
 * which it finds on the enclosing ItemsControl's view model. The tint helpers bind a brush's
 * colour to a theme resource looked up from this view, so a theme change recolours the brush while
 * its opacity stays fixed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.Views.CaldaRio.Controls;

namespace Gml.Launcher.Views.CaldaRio;

public partial class HfOverviewView : HfPageView<Gml.Launcher.ViewModels.Pages.OverviewPageViewModel, HfOverviewModel>
{
    /// <summary>
    /// The template instance is shared by every use; each Build call runs CreateNewsPanel and so
    /// returns a new panel.
    /// </summary>
    private static readonly ITemplate<Panel?> NewsPanelTemplate = new FuncTemplate<Panel?>(CreateNewsPanel);

    /// <summary>
    /// Both arguments, the item and the name scope, are ignored; the card's bindings resolve later
    /// against the item, which becomes its DataContext.
    /// </summary>
    private static readonly IDataTemplate NewsCardTemplate = new FuncDataTemplate<object>((_, _) => CreateNewsCard());

    private static readonly ITemplate<Panel?> VersionsPanelTemplate = new FuncTemplate<Panel?>(CreateVersionsPanel);

    private SolidColorBrush CreateVoidBrush()
    {
        return CreateTintBrush("HfVoidColor", 0.94);
    }

    private SolidColorBrush CreateVoidSoftBrush()
    {
        return CreateTintBrush("HfVoidColor", 0.72);
    }

    private SolidColorBrush CreateNightBrush()
    {
        return CreateTintBrush("HfNightColor", 0.86);
    }

    private SolidColorBrush CreateTintBrush(string colorKey, double opacity)
    {
        var brush = new SolidColorBrush();
        // Passing this as the anchor makes the resource lookup start at this view, and the colour
        // follows later changes to the resource.
        brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension(colorKey), this);
        // Opacity scales the whole brush on top of any alpha in the colour, so 0.94 leaves the
        // tint at 94 percent of the resource colour's own opacity.
        brush.Opacity = opacity;
        return brush;
    }

    private static Panel? CreateNewsPanel()
    {
        var panel = new UniformGrid();
        // Template priority sits below a local value, so a value set directly on the panel still
        // overrides these counts.
        panel.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
        panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        return panel;
    }

    private static Panel? CreateVersionsPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
        return panel;
    }

    private static Control CreateNewsCard()
    {
        var card = new HfButton
        {
            Margin = new Thickness(8, 0, 8, 0),
            Height = 112,
            Padding = new Thickness(16, 12, 16, 12)
        };
        card.Classes.Add("card");
        card.Classes.Add("glass");
        // The card's DataContext is the item, so the binding climbs to the nearest ItemsControl
        // and reads the command from that control's DataContext.
        card.Bind(Button.CommandProperty, new Binding("DataContext.Info.OpenNewsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty path binds to the DataContext itself, so the command receives the clicked item.
        card.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel { Spacing = 6 };
        card.Content = content;

        // The Auto column fits the label, and the star column takes the remaining width so the
        // right-aligned tag sits at the far edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        content.Children.Add(header);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("hf-px16");
        label.Bind(TextBlock.TextProperty, new Binding("Source"));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HfOrangeBrush"));
        header.Children.Add(label);

        var tag = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tag, 1);
        tag.Bind(TextBlock.TextProperty, new Binding("Date"));
        tag.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HfMutedBrush"));
        header.Children.Add(tag);

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HfTextBrush"));
        content.Children.Add(title);

        // With a height of 112 and 12 px of padding top and bottom, 88 px remain for content; two
        // lines at 18 px limit the description to 36 px, and overflow ends in an ellipsis.
        var description = new TextBlock
        {
            FontSize = 13,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        description.Bind(TextBlock.TextProperty, new Binding("Text"));
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HfMutedBrush"));
        content.Children.Add(description);

        return card;
    }
}
