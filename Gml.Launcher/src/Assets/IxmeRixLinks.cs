/*
 * Holds compile-time community link constants. Each page link resolves to a site path when HasSite
 * is true and otherwise falls back to the Discord invite.
 */
namespace Gml.Launcher.Assets;

/// <summary>Ссылки сообщества IxmeRix.</summary>
public static class IxmeRixLinks
{
    public const string Site = "";
    public const string Discord = "https://discord.gg/example";
    public const string Telegram = "https://t.me/+example";

    /// <summary>Сайт игрока пока не запущен; ведём на Discord.</summary>
    public const bool HasSite = false;

    public const string Home = HasSite ? Site : Discord;
    /// <summary>
    /// With HasSite false, the interpolated site path is never chosen, so Register, Forgot and Home
    /// all equal Discord.
    /// </summary>
    public const string Register = HasSite ? $"{Site}/reg" : Discord;
    public const string Forgot = HasSite ? $"{Site}/auth/remember" : Discord;
    public const string Partner = Discord;
    public const string Promo = Discord;
}
