namespace Gml.Client.Interfaces.Queue;

// The snapshots carry these values; no code here reads a member of them yet.
public enum GameServerAvailability { }

public enum QueueEntryState { }

public enum QueueLane { }
