/*
 * Describes one queue entry's status with the server snapshot nested inside; as a record, it
 * compares by value.
 */
using System;

namespace Gml.Client.Interfaces.Queue;

/// <summary>
/// When omitted, SessionId defaults to Guid.Empty.
/// </summary>
public sealed record QueueSnapshot(
    Guid EntryId,
    QueueEntryState State,
    QueueLane Lane,
    int Position,
    int PlayersAhead,
    int? EstimatedWaitSeconds,
    DateTime EnqueuedAtUtc,
    DateTime LastSeenAtUtc,
    DateTime? AdmissionExpiresAtUtc,
    bool QueueEnabled,
    bool QueuePaused,
    bool ShadowMode,
    QueueServerSnapshot Server,
    Guid SessionId = default,
    Guid? AdmissionGrantId = null);
