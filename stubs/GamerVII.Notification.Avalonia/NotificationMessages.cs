// Stand-in for the GamerVII.Notification.Avalonia package (not served by the package registry):
// a message manager that queues toasts and dismisses them after a delay, with only the members
// the launcher calls.
namespace GamerVII.Notification.Avalonia;

public interface INotificationMessageManager
{
    event Action<NotificationMessage>? Queued;
    event Action<NotificationMessage>? Dismissed;
    NotificationMessageBuilder CreateMessage(bool showAccent, string accentColor, string title, string message);
    void Queue(NotificationMessage message);
    void Dismiss(NotificationMessage message);
}

public record NotificationMessage(bool ShowAccent, string AccentColor, string Title, string Message)
{
    /// <summary>How long the message stays; null keeps it until dismissed.</summary>
    public TimeSpan? DismissDelay { get; init; }
}

public class NotificationMessageManager : INotificationMessageManager
{
    public event Action<NotificationMessage>? Queued;
    public event Action<NotificationMessage>? Dismissed;

    public NotificationMessageBuilder CreateMessage(bool showAccent, string accentColor, string title, string message) =>
        new(this, new NotificationMessage(showAccent, accentColor, title, message));

    public void Queue(NotificationMessage message) => Queued?.Invoke(message);

    public void Dismiss(NotificationMessage message) => Dismissed?.Invoke(message);
}

public class NotificationMessageBuilder(INotificationMessageManager manager, NotificationMessage message)
{
    public DismissBuilder Dismiss() => new(this);

    internal NotificationMessageBuilder After(TimeSpan delay) => new(manager, message with { DismissDelay = delay });

    public NotificationMessage Queue()
    {
        manager.Queue(message);
        return message;
    }
}

public class DismissBuilder(NotificationMessageBuilder builder)
{
    public NotificationMessageBuilder WithDelay(TimeSpan delay) => builder.After(delay);
}
