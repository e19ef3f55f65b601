/*
 * Holds the launcher's fixed site, download and channel addresses as constants. It also builds the
 * addresses that depend on the backend setting, the running operating system, a result limit or an account
 * identifier.
 */
namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Адреса сайта и его API, которыми пользуется лаунчер.
/// </summary>
public static class HfLinks
{
    /// <summary>Точка этого лаунчера: адрес бэкенда из настроек лаунчера.</summary>
    public static string ApiBase => (LauncherConfiguration.IsConfigured ? LauncherConfiguration.Current.BackendUrl : "http://localhost/").TrimEnd('/');

    public const string Site = "https://www.caldario.example/";
    public const string Register = "https://www.caldario.example/register/";
    public const string Forgot = "https://www.caldario.example/forgot/";
    public const string Rules = "https://www.caldario.example/rules/";
    public const string Wiki = "https://www.caldario.example/wiki/";
    public const string Cabinet = "https://www.caldario.example/cabinet/";
    public const string News = "https://www.caldario.example/novosti/";
    public const string Faq = "https://www.caldario.example/faq/";
    public const string Credits = "https://www.caldario.example/credits/";
    public const string Download = "https://www.caldario.example/download/";

    public const string InstallWindows = "https://www.caldario.example/download/windows/";
    public const string InstallMacOs = "https://www.caldario.example/download/macos/";
    public const string InstallLinux = "https://www.caldario.example/download/linux/";
    public const string Telegram = "https://t.me/caldario_example";

    /// <summary>
    /// Built from ApiBase, so changing ApiBase also moves the status endpoint.
    /// </summary>
    public static string StatusApi => ApiBase + "/api/launcher/status";

    /// <summary>Страница установки под текущую ОС.</summary>
    public static string Install => InstallFor(OperatingSystem.IsWindows(), OperatingSystem.IsMacOS());

    /// <summary>
    /// Windows is checked first, so passing true for both flags still gives the Windows page.
    /// Passing false for both falls back to the Linux page, including on any system that is
    /// neither.
    /// </summary>
    public static string InstallFor(bool windows, bool macOs) =>
        windows ? InstallWindows :
        macOs ? InstallMacOs : InstallLinux;

    /// <summary>
    /// The limit is written into the query exactly as given, so 5 produces limit=5.
    /// </summary>
    public static string NewsApi(int limit) => $"{ApiBase}/api/launcher/news?limit={limit}";

    /// <summary>Скин аккаунта.</summary>
    public static string Skin(string uuid) => ApiBase + "/skins/" + Uri.EscapeDataString(uuid) + ".png";
}
