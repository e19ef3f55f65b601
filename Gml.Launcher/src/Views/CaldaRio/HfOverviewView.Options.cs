/*
 * Builds, in code, the two templates that display a list of options: one creates a styled button
 * per item and one arranges the items in a single-row uniform grid. Every binding on a button
 * resolves against its item, except the command, which is looked up on the enclosing ItemsControl.
 * Both templates are static fields shared across instances, but the button factory runs once per
 * item, so no two items share controls.
 */
namespace Gml.Launcher.Views.CaldaRio {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Gml.Launcher.ViewModels.CaldaRio;
    using Gml.Launcher.ViewModels.Pages;
    using Gml.Launcher.Views.CaldaRio.Controls;

    public partial class HfOverviewView : HfPageView<OverviewPageViewModel, HfOverviewModel> {
        /// <summary>
        /// Both lambda arguments are ignored, so the button learns its item only through its
        /// inherited data context, which every binding below depends on.
        /// </summary>
        private static readonly FuncDataTemplate<object> OptionTemplate =
            new FuncDataTemplate<object>((_, _) => BuildOptionButton());

        /// <summary>
        /// With Rows fixed at 1, the grid makes one column per item, so options split the width
        /// equally.
        /// </summary>
        private static readonly FuncTemplate<Panel?> OptionsPanelTemplate =
            new FuncTemplate<Panel?>(BuildOptionsPanel);

        private static Control BuildOptionButton() {
            var button = new HfButton();
            button.Classes.Add("option");
            // Adds the "selected" style class while Selected is true and removes it when it
            // becomes false.
            button.BindClass("selected", new Binding("Selected"), null);
            // A button's data context is its option, not the page, so the binding climbs to the
            // nearest ItemsControl and reads the command from its DataContext.Picker.
            button.Bind(Button.CommandProperty, new Binding("DataContext.Picker.SelectCommand") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A binding with no path yields the data context itself, so the clicked option is
            // passed as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel {
                Spacing = 4d
            };
            button.Content = content;

            var header = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 10d
            };
            content.Children.Add(header);

            var title = new TextBlock {
                FontSize = 15d,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(title);

            var badge = new HfBadge {
                FontSize = 12d,
                Padding = new Thickness(6d, 2d, 6d, 2d),
                VerticalAlignment = VerticalAlignment.Center,
                Content = "ДЛЯ ТВОЕГО ПК"
            };
            badge.Bind(Visual.IsVisibleProperty, new Binding("Recommended"));
            header.Children.Add(badge);

            var description = new TextBlock {
                FontSize = 12d,
                LineHeight = 16d,
                TextWrapping = TextWrapping.Wrap
            };
            description.Bind(TextBlock.TextProperty, new Binding("Hint"));
            // Binding to the resource observable rather than reading the brush once keeps the
            // foreground updated if the resource is replaced.
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("HfMutedBrush"));
            // A hidden text block takes no layout space, so options without a description don't
            // keep an empty line.
            description.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
            content.Children.Add(description);

            return button;
        }

        private static Panel? BuildOptionsPanel() {
            return new UniformGrid {
                Rows = 1
            };
        }
    }
}
