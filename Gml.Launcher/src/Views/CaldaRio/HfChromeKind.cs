/*
 * Lists the three window-chrome platform styles: Windows, macOS and Linux.
 */
namespace Gml.Launcher.Views.CaldaRio;

public enum HfChromeKind
{
    Windows,
    MacOs,
    Linux,
}
