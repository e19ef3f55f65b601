/*
 * Shows a game server's online count, ping and status, querying it every 30 seconds through
 * MinecraftStatusClient with a 5 second limit. SetEndpoint changes the target and increments
 * _revision, and a result from a query started under an older revision is discarded. The _querying
 * flag lets only one query run at a time. When the endpoint changed during a query, that query's
 * finally block starts one more refresh so the new address is checked without waiting for the
 * timer. Dispose stops the timer and cancels _lifetime, which ends any query in flight quietly.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Avalonia.Threading;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Gml.Launcher.ViewModels.Components;

public sealed partial class GameServerStatusViewModel : ReactiveObject, IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly CancellationTokenSource _lifetime;
    private string _host;
    private int _port;
    /// <summary>
    /// This counter is incremented on every real endpoint change, and results are applied only when
    /// their captured value still matches it.
    /// </summary>
    private int _revision;
    /// <summary>
    /// This is an int so Interlocked.Exchange can use it: it is 1 while a query runs and 0
    /// otherwise.
    /// </summary>
    private int _querying;
    private bool _disposed;

    [Reactive] public partial string OnlineText { get; private set; }
    [Reactive] public partial string PingText { get; private set; }
    [Reactive] public partial string StatusText { get; private set; }
    [Reactive] public partial string StatusColor { get; private set; }
    [Reactive] public partial string Details { get; private set; }

    public GameServerStatusViewModel()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _lifetime = new CancellationTokenSource();
        _host = "";
        _port = 25565;
        OnlineText = PingText = "—";
        StatusText = "Сервер ещё не подключён";
        StatusColor = "#8D8F98";
        Details = "Адрес игрового сервера не задан. Онлайн и пинг появятся после его подключения.";
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
        // When the configured host is blank and the port is 25565, this call matches the values
        // already set and returns early. No query then runs until the first timer tick, 30 seconds
        // later.
        SetEndpoint(LauncherConfiguration.Current.GameServerHost, LauncherConfiguration.Current.GameServerPort);
    }

    public void SetEndpoint(string host, int port)
    {
        // A null or whitespace host becomes "", which every later check treats as not configured.
        host = host?.Trim() ?? "";
        if (_disposed || (_host == host && _port == port))
            return;
        _host = host; _port = port; _revision++;
        OnlineText = PingText = "—";
        StatusColor = "#8D8F98";
        StatusText = host.Length == 0 ? "Сервер ещё не подключён" : "Проверяем сервер…";
        Details = host.Length == 0 ? "Адрес игрового сервера не задан. Онлайн и пинг появятся после его подключения." : $"{host}:{port} · проверка каждые 30 секунд";
        // If a query is already running, this call returns at once. The running query's finally
        // block then sees the changed revision and starts the refresh itself.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Exchange returns the previous value, so a nonzero result means another query holds the
        // flag and this call does nothing.
        if (_disposed || Interlocked.Exchange(ref _querying, 1) != 0)
            return;
        var revision = _revision;
        try
        {
            MinecraftStatusResult result;
            try
            {
                // An empty host yields NotConfigured without any network access.
                result = _host.Length == 0 ? new(MinecraftStatusKind.NotConfigured)
                    : await MinecraftStatusClient.QueryAsync(_host, _port, _lifetime.Token, TimeSpan.FromSeconds(5));
            }
            // A server that refuses, stays silent or answers outside the protocol is unavailable.
            catch (Exception e) when (e is SocketException or IOException or InvalidDataException or System.Text.Json.JsonException
                                      || (e is OperationCanceledException && !_lifetime.IsCancellationRequested))
            {
                // A cancellation that did not come from _lifetime is grouped with these failures.
                // A cancellation caused by Dispose is left to the outer handler, which exits
                // quietly.
                result = new(MinecraftStatusKind.Unavailable);
            }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // This drops results that arrive after Dispose or that belong to an endpoint which
                // has since been replaced.
                if (_disposed || revision != _revision)
                    return;
                // For example, Online 3 with Capacity 20 is shown as "3 / 20".
                OnlineText = result.Online is { } online ? $"{online} / {result.Capacity}" : "—";
                // A ping of 0.4 is shown as "<1 мс". Math.Round rounds halves to even, so 12.6
                // becomes "13 мс" and 12.5 becomes "12 мс".
                PingText = result.PingMilliseconds is { } ping ? (ping < 1 ? "<1 мс" : $"{Math.Round(ping)} мс") : "—";
                // Any kind other than Online or NotConfigured is shown as unavailable.
                StatusText = result.Kind == MinecraftStatusKind.Online ? "Сервер в сети" : result.Kind == MinecraftStatusKind.NotConfigured ? "Сервер ещё не подключён" : "Сервер недоступен";
                StatusColor = result.Kind == MinecraftStatusKind.Online ? "#9AC5A4" : "#8D8F98";
            });
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        finally
        {
            // The flag is released before the possible rerun, so that rerun is not turned away by
            // this query's own flag.
            Interlocked.Exchange(ref _querying, 0);
            // A stale revision means SetEndpoint ran during this query, so the new endpoint is
            // queried straight away.
            if (!_disposed && revision != _revision)
                _ = RefreshAsync();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Stop();
        // Cancelling ends a query in flight, and RefreshAsync's filtered catch returns without
        // touching any properties.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
