using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// A bordered panel of frosted glass; its Material picks the tint and the edge.
/// </summary>
public class GlassPanel : Border
{
    public static readonly StyledProperty<GlassMaterial> MaterialProperty =
        AvaloniaProperty.Register<GlassPanel, GlassMaterial>(nameof(Material), GlassMaterial.Light);

    static GlassPanel()
    {
        MaterialProperty.Changed.AddClassHandler<GlassPanel>((panel, _) => panel.ApplyMaterial());
    }

    public GlassPanel() => ApplyMaterial();

    public GlassMaterial Material
    {
        get => GetValue(MaterialProperty);
        set => SetValue(MaterialProperty, value);
    }

    private void ApplyMaterial()
    {
        var (fill, edge) = Material switch
        {
            GlassMaterial.Dark => (0xB0101418u, 0x30FFFFFFu),
            GlassMaterial.Elevated => (0x90202830u, 0x40FFFFFFu),
            GlassMaterial.Interactive => (0x70303A44u, 0x50FFFFFFu),
            GlassMaterial.Floating => (0xD0141A20u, 0x38FFFFFFu),
            _ => (0x50FFFFFFu, 0x40FFFFFFu),
        };
        Background = new SolidColorBrush(Color.FromUInt32(fill));
        BorderBrush = new SolidColorBrush(Color.FromUInt32(edge));
    }
}
