using Avalonia;
using Avalonia.Controls;

namespace Gml.Launcher.Views.Components;

/// <summary>The chosen game build: its name, its description and the play button.</summary>
public partial class ServerInfo : UserControl
{
    public static readonly StyledProperty<string?> ProfileNameProperty =
        AvaloniaProperty.Register<ServerInfo, string?>(nameof(ProfileName));

    public static readonly StyledProperty<string?> ProfileDescriptionProperty =
        AvaloniaProperty.Register<ServerInfo, string?>(nameof(ProfileDescription));

    public ServerInfo()
    {
        InitializeComponent();
    }

    public string? ProfileName
    {
        get => GetValue(ProfileNameProperty);
        set => SetValue(ProfileNameProperty, value);
    }

    public string? ProfileDescription
    {
        get => GetValue(ProfileDescriptionProperty);
        set => SetValue(ProfileDescriptionProperty, value);
    }
}
