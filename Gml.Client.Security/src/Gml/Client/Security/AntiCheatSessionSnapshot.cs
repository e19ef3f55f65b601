/*
 * An immutable copy of session values handed to the monitor.
 */
namespace Gml.Client.Security;

internal sealed record AntiCheatSessionSnapshot(
    string AccessToken,
    string Username,
    string ProfileName,
    Uri Endpoint,
    string DeviceHash,
    string HwidJson);
