/*
 * Holds how a player's name is shown: its brush, subscription emblem and label. When refresh is
 * on, these are updated from the website's identity endpoint once at construction and then every
 * 60 seconds. RefreshAsync fetches the identity and applies it through ApplyAppearance on the UI
 * dispatcher. HTTP, timeout and JSON errors fall back to the plain white look with no
 * subscription. _refreshing prevents overlapping refreshes, and _disposed stops updates after
 * Dispose.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ReactiveUI.SourceGenerators;
using ReactiveUI;

namespace Gml.Launcher.Core.Services;

public sealed partial class PlayerIdentityPresentation : ReactiveObject, IDisposable
{
    /// <summary>
    /// One client is shared by all instances; hitting the 8 second timeout raises
    /// TaskCanceledException, which RefreshAsync handles.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// The only name colors accepted from the server; any other value falls back to the default
    /// grey.
    /// </summary>
    private static readonly HashSet<string> NameColors = new(StringComparer.OrdinalIgnoreCase)
        { "#efa4c2", "#91d9e8", "#c6b3ef", "#e6c98b", "#a5d8b5" };
    /// <summary>
    /// Badges are loaded on first use and shared by all instances.
    /// </summary>
    private static readonly Lazy<Bitmap> TelrivanBadge = new(() => LoadBadge("telrivan"));
    private static readonly Lazy<Bitmap> TelrivanPlusBadge = new(() => LoadBadge("telrivan-plus"));
    private readonly DispatcherTimer _timer;
    private bool _refreshing;
    private bool _disposed;

    public sealed record IdentityResponse(string Name, int SubscriptionLevel, string NameColor);

    public string UserName { get; }
    [Reactive] public partial IBrush NameBrush { get; private set; }
    [Reactive] public partial Bitmap? Emblem { get; private set; }
    [Reactive] public partial bool HasSubscription { get; private set; }
    [Reactive] public partial string SubscriptionLabel { get; private set; }

    /// <summary>
    /// With refresh false the timer is created but never started, so the appearance stays at its
    /// defaults until ApplyAppearance is called directly.
    /// </summary>
    public PlayerIdentityPresentation(string name, bool refresh = true)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        NameBrush = Brushes.White;
        SubscriptionLabel = "";
        UserName = name;
        if (!refresh) return;
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
        RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // If a refresh is already running or the instance is disposed, the call returns at once.
        if (_disposed || _refreshing) return;
        _refreshing = true;
        try
        {
            var url = $"{LauncherConfiguration.Current.WebsiteUrl.TrimEnd('/')}/api/telrivan/launcher/identity/{Uri.EscapeDataString(UserName)}";
            var identity = await Http.GetFromJsonAsync<IdentityResponse>(url);
            // The subscription level counts only when the returned name matches UserName ignoring
            // case; otherwise it is treated as 0.
            var level = string.Equals(identity?.Name, UserName, StringComparison.OrdinalIgnoreCase)
                ? identity.SubscriptionLevel : 0;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again on the UI thread because Dispose may have run while the request
                // was pending.
                if (_disposed) return;
                ApplyAppearance(level, identity?.NameColor);
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_disposed) return;
                ApplyAppearance(0, null);
            });
        }
        finally { _refreshing = false; }
    }

    public void ApplyAppearance(int level, string? nameColor)
    {
        // Any level other than 1 or 2 becomes 0; for example, 3 gives a white name with no emblem.
        level = level is 1 or 2 ? level : 0;
        HasSubscription = level > 0;
        SubscriptionLabel = level == 2 ? "Подписка TELRIVAN+" : level == 1 ? "Подписка TELRIVAN" : "";
        Emblem = level == 2 ? TelrivanPlusBadge.Value : level == 1 ? TelrivanBadge.Value : null;
        if (level == 0) { NameBrush = Brushes.White; return; }
        // Example: "#91D9E8" matches the set, which ignores case, and is used; "#ff0000" or null
        // gives "#d5dce5".
        var baseColor = Color.Parse(nameColor is not null && NameColors.Contains(nameColor) ? nameColor : "#d5dce5");
        // The diagonal gradient has the base color at both ends and fades to white in the middle.
        NameBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0.32, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0.68, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(baseColor, 0.1),
                new GradientStop(Colors.White, 0.5),
                new GradientStop(baseColor, 0.9)
            }
        };
    }

    private static Bitmap LoadBadge(string name) =>
        new(AssetLoader.Open(new Uri($"avares://Gml.Launcher/Assets/Images/Subscriptions/{name}.png")));
    /// <summary>
    /// Stops further ticks; a refresh already in flight still completes, but the _disposed check
    /// discards its result.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
    }
}
