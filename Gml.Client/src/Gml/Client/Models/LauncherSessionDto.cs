/*
 * Launcher session data that adds a refresh token and its expiry to the player model, plus the
 * refresh request body.
 */
using Gml.Dto.Player;

namespace Gml.Client.Models;

internal sealed class LauncherSessionDto : PlayerReadDto
{
    public string? RefreshToken { get; set; }

    public DateTime? RefreshTokenExpiredDate { get; set; }
}

internal sealed class LauncherRefreshRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}
