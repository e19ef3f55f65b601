/*
 * Fetches the news feed over HTTP with a per-call timeout and keeps the last good result for one
 * minute per limit. Every failure, exceptions included unless the caller cancelled, turns into the
 * last good list marked stale, or HfNewsResult.Error when there is none. Only the cache tuple is read and written under the lock; the request runs outside it.
 * Failures are never cached, so the next call tries the network again.
 */
namespace Gml.Launcher.Core.CaldaRio;

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Reads the site's launcher feed (<see cref="HfLinks.NewsApi"/>) and
/// hands the parsed news to the window. HTTP may be slow, so nothing
/// blocks the UI: a short timeout, a 1 min in-memory cache, and every
/// outcome a result the window can show.
/// </summary>
public sealed class NewsService : INewsService
{
    /// <summary>How long a loaded feed is reused.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);

    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();

    /// <summary>
    /// Holds a single entry: a call with a different limit misses and, on success, replaces it.
    /// </summary>
    private (int Limit, DateTimeOffset Taken, HfNewsResult Result)? _cache;

    public NewsService(HttpClient http, TimeSpan? timeout = null, Func<DateTimeOffset>? clock = null)
    {
        _http = http;
        _timeout = timeout ?? StatusService.DefaultTimeout;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<HfNewsResult> LoadAsync(int limit = 10, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // The age test is strict, so a result taken 59 s ago is reused and one taken 60 s ago
            // is fetched again.
            if (_cache is { } cached && cached.Limit == limit
                && _clock() - cached.Taken < CacheFor)
            {
                return cached.Result;
            }
        }

        try
        {
            // Linked so that either the caller's token or the timeout cancels both the request and
            // the body read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_timeout);

            using var response = await _http.GetAsync(HfLinks.NewsApi(limit), cts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return Failed();
            }

            var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            // A body the parser cannot read is an error, not an empty feed.
            var items = HfNewsParser.Parse(body, limit);
            if (items is null)
            {
                return Failed();
            }

            var result = new HfNewsResult(items, Stale: false);

            lock (_gate)
            {
                _cache = (limit, _clock(), result);
            }

            return result;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed();
        }
    }

    /// <summary>The last good list marked stale; the error when nothing was loaded yet.</summary>
    private HfNewsResult Failed()
    {
        lock (_gate)
        {
            return _cache is { } cached ? cached.Result with { Stale = true } : HfNewsResult.Error;
        }
    }
}
