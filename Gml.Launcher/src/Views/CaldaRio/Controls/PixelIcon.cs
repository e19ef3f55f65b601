using Avalonia.Controls;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>A small icon named by <see cref="Kind"/> (check, more, less, arrow, play, news, gear).</summary>
public class PixelIcon : TextBlock
{
    private string _kind = string.Empty;

    protected override Type StyleKeyOverride => typeof(TextBlock);

    public string Kind
    {
        get => _kind;
        set => Text = (_kind = value) switch
        {
            "check" => "✓",
            "more" => "▾",
            "less" => "▴",
            "arrow" => "→",
            "play" => "▶",
            "news" => "≡",
            "gear" => "⚙",
            _ => value
        };
    }
}
