/*
 * Builds the macOS application menu from Items. Apply names the app, turns each item into a native
 * menu item with its keyboard shortcut and click handler, and attaches the menu to the
 * application. A click calls Run, which carries out the item's action through whatever lifetime
 * the current application offers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// One item of the menu-bar menu.
/// </summary>
public sealed record HfAppMenuItem(string Header, string Gesture, HfAppMenuAction Action);

/// <summary>
/// Apple's own menu, named after CaldaRio.
/// </summary>
public static class HfAppMenu
{
    /// <summary>
    /// List order is menu order, and each Gesture string must be something KeyGesture.Parse
    /// accepts, or Apply throws.
    /// </summary>
    public static IReadOnlyList<HfAppMenuItem> Items { get; } =
    [
        new("Скрыть CaldaRio", "Cmd+H", HfAppMenuAction.Hide),
        new("Выйти из CaldaRio", "Cmd+Q", HfAppMenuAction.Quit),
    ];

    /// <summary>
    /// Sets the application's name and menu. Called from an AfterSetup hook,
    /// once the framework is set up.
    /// </summary>
    public static void Apply(Application app)
    {
        app.Name = "CaldaRio";

        var menu = new NativeMenu();
        foreach (var item in Items)
        {
            // Puts a separator just above the Quit item.
            if (item.Action == HfAppMenuAction.Quit)
                menu.Add(new NativeMenuItemSeparator());

            var native = new NativeMenuItem(item.Header)
            {
                Gesture = KeyGesture.Parse(item.Gesture),
            };

            // The click handler captures only the action value, not the whole item.
            var action = item.Action;
            native.Click += (_, _) => Run(action);

            menu.Add(native);
        }

        NativeMenu.SetMenu(app, menu);
    }

    private static void Run(HfAppMenuAction action)
    {
        var app = Application.Current;
        switch (action)
        {
            // If the application offers no activatable-lifetime feature, Hide does nothing.
            case HfAppMenuAction.Hide:
                (app?.TryGetFeature(typeof(IActivatableLifetime)) as IActivatableLifetime)
                    ?.TryEnterBackground();
                break;
            case HfAppMenuAction.Quit:
                // A desktop lifetime gets TryShutdown, which lets windows cancel closing. Other
                // controlled lifetimes are shut down directly, and with no lifetime nothing
                // happens.
                if (app?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                    desktop.TryShutdown();
                else if (app?.ApplicationLifetime is IControlledApplicationLifetime controlled)
                    controlled.Shutdown();
                break;
            // Any action other than Hide or Quit throws.
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }
}
