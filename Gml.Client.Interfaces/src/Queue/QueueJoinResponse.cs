/*
 * Carries the queue snapshot returned on join, plus a ticket string and a flag.
 */
namespace Gml.Client.Interfaces.Queue;

public sealed record QueueJoinResponse(
    QueueSnapshot Snapshot,
    string QueueTicket,
    bool Resumed);
