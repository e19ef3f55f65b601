/*
 * Code-behind whose constructor only loads the game version island's markup.
 */
using Avalonia.Controls;

namespace Gml.Launcher.Views.Components;

/// <summary>Остров выбранной версии игры.</summary>
public partial class GameVersionIsland : UserControl
{
    public GameVersionIsland()
    {
        InitializeComponent();
    }
}
