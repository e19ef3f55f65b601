/*
 * Enums for gear colour parts, app-menu actions, server status kinds and notice tones.
 */
namespace Gml.Launcher.Core.CaldaRio;

public enum GearTone
{
    None,
    Tip,
    Body,
    Hub,
    Shaft,
}

public enum HfAppMenuAction
{
    Hide,
    Quit,
}

public enum HfStatusKind
{
    Loading,
    NoData,
    Offline,
    Online,
}

public enum HfToastTone
{
    Info,
    Error,
    Success,
}
