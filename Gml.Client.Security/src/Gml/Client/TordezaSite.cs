namespace Gml.Client;

/// <summary>Агрегатор лаунчера: <see cref="Primary"/> — основной адрес; <see cref="Legacy"/> — старый адрес для обратной совместимости.</summary>
public static class TordezaSite
{
    /// <summary>
    /// Origin defaults to this; request paths are appended as "/api/...", so Origin carries no
    /// trailing slash.
    /// </summary>
    public const string Primary = "https://www.tordeza.xyz";
    public const string Legacy = "https://www.tordeza.ru";

    public static string Origin
    {
        get => _origin;
        set => _origin = value;
    }

    /// <summary>
    /// Matches the two apex domains or any subdomain after dropping a trailing dot; the leading dot
    /// in the suffix keeps names like "xtordeza.xyz" out.
    /// </summary>
    public static bool IsProjectHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        host = host.TrimEnd('.');
        return host.Equals("tordeza.xyz", StringComparison.OrdinalIgnoreCase)
               || host.Equals("tordeza.ru", StringComparison.OrdinalIgnoreCase)
               || host.EndsWith(".tordeza.xyz", StringComparison.OrdinalIgnoreCase)
               || host.EndsWith(".tordeza.ru", StringComparison.OrdinalIgnoreCase);
    }

    private static string _origin = Primary;
}
