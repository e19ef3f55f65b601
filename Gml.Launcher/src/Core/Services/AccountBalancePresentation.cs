/*
 * Polls the backend balance endpoint every 15 seconds with the user's bearer token and publishes
 * Amount and Display for binding. Each request continues off the UI thread because of
 * ConfigureAwait(false), and UpdateAsync sends the result back through the dispatcher. Any failure
 * other than cancellation resets both values to their empty state. Dispose stops the timer,
 * cancels any request still in flight and disposes the HttpClient only when this instance created
 * it.
 */
using System.Net.Http.Json;
using Avalonia.Threading;
using Gml.Client.Interfaces;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Gml.Launcher.Core.Services;

public sealed partial class AccountBalancePresentation : ReactiveObject, IDisposable
{
    private readonly ILauncherUser _user;
    private readonly HttpClient _http;
    /// <summary>
    /// This is true only when no client was passed in, so a client supplied by the caller is never
    /// disposed here.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly IGmlClientManager? _manager;
    private readonly CancellationTokenSource _stop = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// If the timer ticks while the previous request is still pending, that tick is skipped rather
    /// than queued.
    /// </summary>
    private bool _refreshing;
    private bool _disposed;
    [Reactive] public partial string Display { get; private set; } = "—";
    [Reactive] public partial decimal? Amount { get; private set; }

    public AccountBalancePresentation(ILauncherUser user, HttpClient? http = null, bool refresh = true, IGmlClientManager? manager = null)
    {
        _manager = manager;
        _user = user;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        _ownsHttp = http is null;
        // With refresh false, no timer starts and no request is sent, so Display stays "—" until
        // RefreshAsync is called.
        if (!refresh)
            return;
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (_refreshing || _disposed)
            return;
        _refreshing = true;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(LauncherConfiguration.Current.BackendUrl), "api/launcher/balance"));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _user.AccessToken);
            using var response = await _http.SendAsync(request, _stop.Token).ConfigureAwait(false);
            // A non-success status yields null, which clears the shown balance just as a failed
            // request does.
            var balance = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<BalanceResponse>(_stop.Token).ConfigureAwait(false) : null;
            await UpdateAsync(balance);
        }
        catch (OperationCanceledException) { }
        // An unreachable server or a malformed body counts like a non-success status.
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException) { await UpdateAsync(null); }
        finally { _refreshing = false; }
    }

    private async Task UpdateAsync(BalanceResponse? balance)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A response that arrives after Dispose is dropped here, on the UI thread, so it never
            // writes to a disposed object.
            if (_disposed)
                return;
            Amount = balance?.Amount;
            Display = balance?.Display ?? "—";
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Stop();
        // Cancelling makes a pending SendAsync or body read throw OperationCanceledException,
        // which RefreshAsync swallows without updating.
        _stop.Cancel();
        if (_ownsHttp)
            _http.Dispose();
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, so property names match case-insensitively. A missing
    /// Display falls back to "—" in UpdateAsync.
    /// </summary>
    private sealed record BalanceResponse(string Name, decimal? Amount, string Display);
}
