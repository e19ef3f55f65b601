/*
 * Lists the states an indicator dot can show: unknown, waiting, online or offline.
 */
namespace Gml.Launcher.Views.CaldaRio.Controls;

public enum HfDotState
{
    Unknown,
    Waiting,
    Online,
    Offline,
}
