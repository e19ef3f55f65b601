/*
 * Moves the sidebar between sections by editing the router's navigation stack directly. Show
 * builds a factory for the requested section's page from services. Go finds the last main page on
 * the stack and trims everything more than one page above it. It then replaces or adds that single
 * page, or removes it for Play, so after a move the stack above the main page holds at most one
 * section page.
 */
using System;
using System.Linq;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// Секция боковой панели: куда ведёт её пункт и какая из них считается открытой сейчас.
/// </summary>
public enum HfSection
{
    /// <summary>
    /// Returned for any page outside the four sections, so no sidebar item is treated as open.
    /// </summary>
    None,
    Play,
    News,
    Settings,
    Profile,
    Hidden
}

/// <summary>
/// Переход по боковой панели: страница раздела встаёт сразу над главной, «Играть» возвращает на главную.
/// Без главной на стеке или при повторе открытого раздела переход не выполняется.
/// </summary>
public static class HfNav
{
    /// <summary>Раздел, которому принадлежит экран.</summary>
    public static HfSection SectionOf(IRoutableViewModel? page) => page switch
    {
        OverviewPageViewModel => HfSection.Play,
        HfNewsPageViewModel => HfSection.News,
        SettingsPageViewModel => HfSection.Settings,
        ProfilePageViewModel => HfSection.Profile,
        _ => HfSection.None
    };

    /// <param name="isHome">Стоит ли элемент стека на главной.</param>
    /// <param name="isTarget">Открыт ли этот раздел сейчас.</param>
    /// <param name="make">Страница раздела; <c>null</c> — вернуться на главную.</param>
    public static void Go(RoutingState router, Func<IRoutableViewModel, bool> isHome,
        Func<IRoutableViewModel, bool> isTarget, Func<IRoutableViewModel>? make)
    {
        var stack = router.NavigationStack;

        // Searches from the top so the nearest main page counts; home stays -1 if there is none,
        // and that test runs before stack[^1] so an empty stack is never indexed.
        var home = -1;
        for (var i = stack.Count - 1; i >= 0; i--)
            if (isHome(stack[i])) { home = i; break; }

        // Без главной на стеке или при уже открытом разделе переходить некуда.
        if (home < 0 || isTarget(stack[^1]))
            return;

        // Example: stack [main, settings, X] with main at 0 is cut to [main, settings]; going to
        // News then replaces settings, giving [main, news].
        while (stack.Count > home + 2)
            stack.RemoveAt(stack.Count - 1);

        if (make == null)
        {
            // «Играть»: убрать страницу над главной.
            if (stack.Count > home + 1) stack.RemoveAt(home + 1);
            return;
        }

        if (stack.Count > home + 1) stack[home + 1] = make();
        else stack.Add(make());
    }

    /// <summary>
    /// Переход боковой панели: страница раздела встаёт над главной, «Играть» возвращает на неё.
    /// </summary>
    public static void Show(MainWindowViewModel main, HfSection section)
    {
        var router = main.Router;
        var gml = Splat.Locator.Current.GetService<Gml.Client.Interfaces.IGmlClientManager>();

        Func<IRoutableViewModel>? make = section switch
        {
            HfSection.News => () => new HfNewsPageViewModel(main),
            HfSection.Settings when gml != null && Splat.Locator.Current.GetService<Gml.Launcher.Core.Services.ISettingsService>() is { } settings
                => () => new SettingsPageViewModel(main, Splat.Locator.Current.GetService<Gml.Launcher.Core.Services.ILocalizationService>(), settings, gml),
            HfSection.Profile when gml != null && Home(router) is { } home
                => () => new ProfilePageViewModel(main, home.User, gml, null),
            _ => null
        };
        // A section whose services are missing does nothing, instead of reaching Go with a null
        // factory, which there means returning to the main page.
        if (section != HfSection.Play && make == null) return;

        Go(router, page => page is OverviewPageViewModel, page => SectionOf(page) == section, make);
    }

    /// <summary>
    /// Главная страница (<see cref="OverviewPageViewModel"/>) — последняя из имеющихся на стеке.
    /// </summary>
    public static OverviewPageViewModel? Home(RoutingState router)
        => router.NavigationStack.OfType<OverviewPageViewModel>().LastOrDefault();
}
