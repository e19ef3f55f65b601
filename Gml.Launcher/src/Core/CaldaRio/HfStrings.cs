/*
 * Holds the launcher's fixed Russian wording as constants, plus helpers that build variable text
 * from it: splash lines from status and elapsed time, server status lines, the cloud level,
 * relative news dates, news source labels and Russian plural forms. The helpers depend only on
 * their arguments. NewsDate takes the current time as a parameter, so the caller decides which
 * clock and offset count as now.
 */
namespace Gml.Launcher.Core.CaldaRio;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Every word the CaldaRio launcher shows — deliberately warm, no
/// economy words, and never a bare HTTP code.
/// </summary>
public static class HfStrings
{
    /// <summary>
    /// Brand and tagline; TaglinePixel is the same tagline in capitals for the pixel skin.
    /// </summary>
    public const string Name = "CaldaRio";
    public const string Tagline = "Пираты над Пеленой";
    public const string TaglinePixel = "ПИРАТЫ НАД ПЕЛЕНОЙ";

    /// <summary>
    /// StatusLine returns these for the Loading, Offline and any unmatched kind; for Online it
    /// builds StatusOnline with missing player or max counts treated as 0, so an online reply
    /// without counts reads as zero of zero.
    /// </summary>
    public const string StatusLoading = "Проверяем…";
    public const string StatusNoData = "Нет данных";
    public const string StatusOffline = "Сервер спит";

    public const string PelenaKicker = "ПЕЛЕНА";
    /// <summary>
    /// HfPelenaView.From picks Sleeps or Waking as its title while Y is at the floor, depending on
    /// whether the target lies above it.
    /// </summary>
    public const string PelenaSleeps = "Пелена спит";
    public const string PelenaWaking = "Пелена просыпается";
    /// <summary>
    /// Trend words: HfPelenaView.Short prefixes them with the cloud's name to form the two-word
    /// strip text.
    /// </summary>
    public const string PelenaRising = "поднимается";
    public const string PelenaFalling = "опускается";

    public const string LoginField = "Ник или почта";
    public const string PasswordField = "Пароль";
    public const string Register = "Регистрация";
    public const string Forgot = "Забыл пароль?";
    /// <summary>Pixel press: letter-spaced caps.</summary>
    public const string SignInCaps = "ВОЙТИ";
    public const string TwoFactorField = "Код из приложения";
    public const string TwoFactorConfirmCaps = "ПОДТВЕРДИТЬ";

    public const string Profile = "Профиль";
    public const string Settings = "Настройки";

    public const string Play = "Играть";
    public const string PlayCaps = "ИГРАТЬ";
    public const string LoadingCaps = "ЗАГРУЗКА…";
    public const string StraightToServer = "Сразу на сервер";
    /// <summary>Pixel/classic quip above the picked card.</summary>
    public const string PickedForPc = "Подобрано для твоего ПК";
    public const string ForYourPcCaps = "ДЛЯ ТВОЕГО ПК";

    /// <summary>
    /// The welcome split, pixel spelling.
    /// </summary>
    public const string WelcomeTitleCaps = "ДАВАЙ НАСТРОИМ ЛАУНЧЕР ПОД ТЕБЯ";
    public const string WelcomeLead =
        "Выбери, как будет выглядеть игра. На картинках одно и то же место в трёх версиях.";
    public const string WelcomeGoCaps = "ПОЕХАЛИ";
    public const string WelcomeLater = "Поменять можно в любой момент в Настройках";
    /// <summary>Pixel kicker above the version strip once a game version is picked.</summary>
    public const string ChosenCaps = "ВЫБРАНО";
    public const string CompareVersions = "Сравнить версии";

    public const string Reinstall = "Переустановить";
    public const string ReinstallHint =
        "Если игра не запускается, скачаем её файлы заново.";
    public const string ReinstallAskTitle = "Переустановить игру?";
    public const string ReinstallAsk =
        "Удалим папку этого профиля: настройки игры, скриншоты, ресурспаки и шейдеры — и скачаем всё заново.";
    public const string ReinstallYes = "Да, переустановить";
    public const string Cancel = "Отмена";

    public const string News = "Новости";
    public const string NewsCaps = "НОВОСТИ";
    public const string AllNews = "Все новости";
    public const string NewsOnSite = "Открыть на сайте";
    /// <summary>Both sources answer, but there is nothing on them yet.</summary>
    public const string NewsEmpty = "Новостей пока нет. Летопись — на сайте.";
    /// <summary>A source is down or sent back something the panel will not trust.</summary>
    public const string NewsFailed = "Новости не загрузились. Попробуем позже.";

    public const string Site = "Сайт";
    public const string Telegram = "Telegram";
    public const string Help = "Помощь";
    /// <summary>Pixel server menu: change-skin row.</summary>
    public const string ChangeSkin = "Сменить скин на сайте";
    public const string LogoutAccount = "Выйти из аккаунта";
    /// <summary>Pixel profile card when the head has not decoded.</summary>
    public const string NoSkin = "Скина пока нет — загрузи его в кабинете на сайте.";

    public const string SettingsCaps = "НАСТРОЙКИ";
    public const string GameVersion = "Версия игры";
    public const string GameVersionCaps = "ВЕРСИЯ ИГРЫ";
    public const string MemorySetting = "Память";
    /// <summary>Shown beside «выделяется сейчас · системе ~Y» on the memory banner.</summary>
    public const string MemoryRecommendedMark = "рекомендуем";
    public const string WindowSetting = "Окно игры";
    public const string FullScreen = "Полный экран";
    public const string Mods = "Моды";
    public const string ModsNote = "Сработает при следующем запуске.";
    public const string More = "Дополнительно";
    public const string WindowSize = "Размер окна";
    public const string WindowWidth = "Ширина";
    public const string WindowHeight = "Высота";
    public const string GameFolder = "Папка игры";
    public const string FolderHasSpaces = "В пути есть пробелы. Выбери папку без них.";
    /// <summary>
    /// Reading or writing the selected folder failed.
    /// </summary>
    public const string FolderFailed = "Не получилось сменить папку. Попробуй другую.";
    public const string ChangeFolder = "Выбрать папку";
    public const string OpenFolder = "Открыть";

    public const string Back = "Назад";
    public const string Minimize = "Свернуть";
    public const string Close = "Закрыть";

    /// <summary>
    /// Error lines for failed network calls and a rejected login; none of them shows a status code.
    /// </summary>
    public const string NoConnection = "Нет связи с сервером. Проверь интернет и попробуй ещё раз.";
    public const string TooSlow = "Сервер долго не отвечает. Попробуй ещё раз.";
    public const string WrongLogin = "Неверный ник, почта или пароль.";
    /// <summary>Nothing to send yet — both fields need text before Войти.</summary>
    public const string FillLogin = "Введи ник или почту и пароль.";
    public const string TwoFactorWrong = "Код не подошёл. Попробуй ещё раз.";
    /// <summary>
    /// Pixel login is unavailable: the word must say plainly that it is
    /// gone, together with what to do next.
    /// </summary>
    public const string LoginOffline =
        "Сервер входа не отвечает, поэтому войти сейчас нельзя. Перезапусти лаунчер чуть позже.";
    /// <summary>
    /// Splash under the CaldaRio pixel spinner: either a press that has
    /// hung too long, or a press that failed to connect.
    /// </summary>
    public const string SplashSlow = "СЕРВЕР ВХОДА ДОЛГО ОТВЕЧАЕТ…";
    /// <summary>
    /// SplashLine compares status with offlineStatus before slowStatus, using plain string
    /// equality, so when both arguments hold the same text the offline line wins; any other status
    /// falls through to the timed hints.
    /// </summary>
    public const string SplashOffline = "СЕРВЕР ВХОДА НЕ ОТВЕЧАЕТ";

    /// <summary>
    /// The line the splash shows: an honest status first, then the
    /// gentle timer. A result that has already landed (the slow or the
    /// offline word) wins over the timer.
    /// </summary>
    public static string SplashLine(
        string status,
        TimeSpan elapsed,
        string slowStatus,
        string offlineStatus) => status == offlineStatus
        ? SplashOffline
        : status == slowStatus ? SplashSlow : SplashHintAt(elapsed);

    /// <summary>
    /// The gentle timer alone: which workshop noise the wait shows,
    /// three in all, one every <see cref="SplashHintEvery"/>; the last
    /// one stays.
    /// </summary>
    public static string SplashHintAt(TimeSpan elapsed)
    {
        // Counts whole intervals elapsed by tick division and caps the count at the last hint: 1.0
        // s gives 0, 2.0 s gives 1, 3.5 s gives 2, and 60 s still gives 2; a negative span gives
        // 0.
        var index = elapsed < TimeSpan.Zero
            ? 0
            : (int)Math.Min(
                elapsed.Ticks / SplashHintEvery.Ticks,
                SplashHints.Count - 1);
        // The cap above keeps this index inside the three entries of SplashHints.
        return SplashHints[index];
    }
    /// <summary>The pixel wait, in order — one every <see cref="SplashHintEvery"/>.</summary>
    public static readonly IReadOnlyList<string> SplashHints = new[]
    {
        "ЗАВОДИМ ШЕСТЕРЁНКИ…",
        "ПОДНИМАЕМ ДИРИЖАБЛЬ…",
        "ПОЧТИ ГОТОВО…",
    };
    /// <summary>How long each wait word stays.</summary>
    public static readonly TimeSpan SplashHintEvery = TimeSpan.FromSeconds(1.6);

    /// <summary>The honest line under the button, from the last status read.</summary>
    public static string StatusLine(HfStatusSnapshot status) => status.Kind switch
    {
        HfStatusKind.Online => StatusOnline(status.Players ?? 0, status.Max ?? 0),
        HfStatusKind.Offline => StatusOffline,
        HfStatusKind.Loading => StatusLoading,
        _ => StatusNoData,
    };

    /// <summary>"Онлайн 4 из 40".</summary>
    public static string StatusOnline(int players, int max) =>
        $"Онлайн {players} из {max}";

    /// <summary>
    /// The status for the compact game switch: the online line or the
    /// offline word. Null for any other state — the switch then shows
    /// the plain «Проверяем…».
    /// </summary>
    public static string? StatusShort(HfStatusSnapshot status) => status.Kind switch
    {
        HfStatusKind.Online => StatusOnline(
            status.Players ?? 0,
            status.Max ?? 0),
        HfStatusKind.Offline => StatusOffline,
        _ => null,
    };

    /// <summary>«Пелена: Y 64».</summary>
    public static string PelenaLevel(double y)
    {
        // Rounds halves away from zero, so 63.5 shows 64 and -2.5 shows -3; -0.4 rounds to 0 and
        // prints without a sign.
        var rounded = (int)Math.Round(y, MidpointRounding.AwayFromZero);
        // Negative values get a typographic minus sign instead of the ASCII hyphen, and invariant
        // culture keeps the digits independent of the user's locale.
        var number = rounded < 0 ? "−" + (-rounded).ToString(CultureInfo.InvariantCulture)
            : rounded.ToString(CultureInfo.InvariantCulture);
        return "Пелена: Y " + number;
    }

    /// <summary>
    /// Genitive month names, as used after a day number, indexed by Month - 1 in NewsDate.
    /// </summary>
    private static readonly string[] MonthsGenitive =
    {
        "января", "февраля", "марта", "апреля", "мая", "июня",
        "июля", "августа", "сентября", "октября", "ноября", "декабря",
    };

    /// <summary>«сегодня» / «вчера» / «22 июля», «28 июля 2025».</summary>
    public static string NewsDate(DateTimeOffset date, DateTimeOffset now)
    {
        // Moves the item's instant into the viewer's offset first, so the compared calendar day is
        // the one the viewer sees: an item at 23:30 UTC counts as the next day for a viewer at
        // +03:00.
        var day = date.ToOffset(now.Offset).Date;
        var today = now.Date;

        if (day == today)
        {
            return "сегодня";
        }

        // Only the one previous day gets a word; older items and any future-dated ones fall
        // through to the day-and-month form.
        if (day == today.AddDays(-1))
        {
            return "вчера";
        }

        var formatted = $"{day.Day} {MonthsGenitive[day.Month - 1]}";
        // The year is appended only when it differs from the current one, so an item from last
        // year reads as day, month and year.
        return day.Year != today.Year ? $"{formatted} {day.Year}" : formatted;
    }

    /// <summary>The lowercase label on a row's left, opposite the date.</summary>
    public static string NewsSource(string source) => source switch
    {
        "tg" => Telegram,
        "site" => Site,
        _ => News,
    };

    /// <summary>
    /// Russian plurals, picked by the last one and two digits:
    /// 21 день · 32 дня · 44 дня · 25 дней · 14 дней.
    /// </summary>
    public static string Plural(int n, string one, string few, string many)
    {
        // Works on the absolute value, so -21 takes the same form as 21; int.MinValue makes
        // Math.Abs throw an OverflowException.
        var abs = Math.Abs(n);
        var tail = abs % 100;
        var last = abs % 10;

        // Tails 11 to 14 override the last digit: 11, 112 and 214 all take the many form, although
        // their last digit alone would pick one or few.
        if (tail >= 11 && tail <= 14)
        {
            return many;
        }

        // Otherwise the last digit decides: 1 gives one (21, 101), 2 to 4 give few (32, 44), and 0
        // or 5 to 9 give many (25, 0).
        return last switch
        {
            1 => one,
            >= 2 and <= 4 => few,
            _ => many,
        };
    }
}
