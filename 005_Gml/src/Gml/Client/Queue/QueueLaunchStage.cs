namespace Gml.Client.Queue;

/// <summary>
/// Ordered as a launch normally proceeds.
/// </summary>
public enum QueueLaunchStage
{
    InitialCheck,
    Waiting,
    FinalCheck,
    RepairingFiles,
    Launching,
    Retrying
}
