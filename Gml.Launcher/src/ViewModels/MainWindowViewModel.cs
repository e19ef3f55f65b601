using System.Reactive.Subjects;
using GamerVII.Notification.Avalonia;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;

namespace Gml.Launcher.ViewModels;

/// <summary>
/// The main window: the screen the pages navigate on, and the game-running signal that hides the
/// window while the game runs.
/// </summary>
public class MainWindowViewModel : WindowViewModelBase, IScreen
{
    internal readonly Subject<bool> _gameLaunched = new();

    public RoutingState Router { get; } = new();

    /// <summary>The toasts shown by the window's notification container.</summary>
    public INotificationMessageManager Manager { get; } = new NotificationMessageManager();
    public IObservable<bool> GameLaunched => _gameLaunched;

    /// <summary>Fires when the window closes; pages stop their background work on it.</summary>
    public Subject<bool> OnClosed { get; } = new();
}
