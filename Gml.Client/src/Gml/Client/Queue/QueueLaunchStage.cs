/*
 * Lists the stages a queued launch moves through, including repair and retry.
 */
namespace Gml.Client.Queue;

public enum QueueLaunchStage
{
    InitialCheck,
    PreparingProfiles,
    CheckingServer,
    Waiting,
    FinalCheck,
    RepairingFiles,
    ConfirmingAdmission,
    Launching,
    Retrying
}
