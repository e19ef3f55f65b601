/*
 * Positional record holding one server's load and heartbeat figures; as a record, it compares by
 * value across every field.
 */
using System;

namespace Gml.Client.Interfaces.Queue;

/// <summary>
/// Parameters after LastHeartbeatAtUtc are optional and take the defaults shown when omitted.
/// </summary>
public sealed record QueueServerSnapshot(
    string? ServerId,
    GameServerAvailability Availability,
    bool HeartbeatFresh,
    int PublicOnline,
    int StaffOnline,
    int PublicLimit,
    int ActiveReservations,
    int AvailablePublicSlots,
    DateTime? LastHeartbeatAtUtc,
    bool ReadyForAdmissions = false,
    int StableHeartbeats = 0,
    int StableHeartbeatsRequired = 3,
    string? BootId = null,
    DateTime? BootStartedAtUtc = null,
    long HeartbeatSequence = 0);
