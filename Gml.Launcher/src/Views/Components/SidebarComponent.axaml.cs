using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Gml.Launcher.ViewModels.Components;

namespace Gml.Launcher.Views.Components;

/// <summary>The header bar: the chosen build (a click picks the next one) and the sections.</summary>
public partial class SidebarComponent : UserControl
{
    public static readonly StyledProperty<ListViewModel?> ListViewModelProperty =
        AvaloniaProperty.Register<SidebarComponent, ListViewModel?>(nameof(ListViewModel));

    public SidebarComponent()
    {
        InitializeComponent();
    }

    public ListViewModel? ListViewModel
    {
        get => GetValue(ListViewModelProperty);
        set => SetValue(ListViewModelProperty, value);
    }

    private void NextProfile(object? sender, RoutedEventArgs e)
    {
        // After the last build the first one comes again.
        if (ListViewModel is { Profiles.Count: > 0 } list)
            list.SelectedProfile = list.Profiles[(list.Profiles.IndexOf(list.SelectedProfile!) + 1) % list.Profiles.Count];
    }

    private void Select(object? sender, RoutedEventArgs e)
    {
        foreach (var button in Sections.Children)
            button.Classes.Set("selected", button == sender);
    }
}
