/*
 * Code-behind for an account button that defines five styled properties (shell-menu flag, balance,
 * identity, head image, profile command) for its markup and parent views to bind. Values live in
 * Avalonia's property store, not in fields, so bindings and styles see each change.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Views.Components;

/// <summary>Кнопка аккаунта.</summary>
public partial class AccountMenu : UserControl
{
    /// <summary>
    /// Registered without a default value, so it reads false until a parent sets it.
    /// </summary>
    public static readonly StyledProperty<bool> IsShellMenuProperty =
        AvaloniaProperty.Register<AccountMenu, bool>(nameof(IsShellMenu));

    /// <summary>
    /// Null until set; the same holds for Identity, Head and ProfileCommand, since none registers a
    /// default.
    /// </summary>
    public static readonly StyledProperty<AccountBalancePresentation?> BalanceProperty =
        AvaloniaProperty.Register<AccountMenu, AccountBalancePresentation?>(nameof(Balance));

    public static readonly StyledProperty<PlayerIdentityPresentation?> IdentityProperty =
        AvaloniaProperty.Register<AccountMenu, PlayerIdentityPresentation?>(nameof(Identity));

    public static readonly StyledProperty<IImage?> HeadProperty =
        AvaloniaProperty.Register<AccountMenu, IImage?>(nameof(Head));

    public static readonly StyledProperty<ICommand?> ProfileCommandProperty =
        AvaloniaProperty.Register<AccountMenu, ICommand?>(nameof(ProfileCommand));

    public bool IsShellMenu
    {
        get => GetValue(IsShellMenuProperty);
        set => SetValue(IsShellMenuProperty, value);
    }

    public AccountBalancePresentation? Balance
    {
        get => GetValue(BalanceProperty);
        set => SetValue(BalanceProperty, value);
    }

    public PlayerIdentityPresentation? Identity
    {
        get => GetValue(IdentityProperty);
        set => SetValue(IdentityProperty, value);
    }

    public IImage? Head
    {
        get => GetValue(HeadProperty);
        set => SetValue(HeadProperty, value);
    }

    public ICommand? ProfileCommand
    {
        get => GetValue(ProfileCommandProperty);
        set => SetValue(ProfileCommandProperty, value);
    }

    public AccountMenu()
    {
        // Loads the paired XAML; the styled properties above are registered statically, so they
        // already exist before this runs.
        InitializeComponent();
    }
}
