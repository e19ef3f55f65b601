/*
 * Fetches a player's skin over HTTP and returns a generated 64×64 silhouette, flagged as a
 * fallback, when the id is blank, the request fails or times out, or the bytes are not a
 * skin-shaped PNG. HfSkinImages holds the pure pixel work: checking the PNG header, building the
 * silhouette, and cropping an 8×8 face with its overlay blended on top. StatusService probes a
 * status address, keeps the last successful snapshot for up to 90 seconds after failures, and
 * pushes every result into a BehaviorSubject. Its Updates stream joins that subject to one shared
 * 30-second timer, so polling runs only while someone is subscribed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>Player skin → face crop (toast avatar, profile card).</summary>
public interface ISkinService
{
    /// <summary>The skin is an HTTP 200 PNG ⇒ real player; otherwise the bundled silhouette, marked as a fallback.</summary>
    Task<HfSkin> GetAsync(string uuid, CancellationToken cancellationToken = default);
}

public sealed class SkinService : ISkinService
{
    /// <summary>
    /// Process-wide cache, filled on the first BundledSilhouette call and reused by every instance
    /// afterwards.
    /// </summary>
    private static byte[] _silhouette;

    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;
    private readonly Func<byte[]> _fallback;

    public SkinService(HttpClient http, TimeSpan? timeout = null, Func<byte[]> fallback = null)
    {
        _http = http;
        // Without a timeout argument, the skin request uses the same 8-second limit as status
        // probes.
        _timeout = timeout ?? StatusService.DefaultTimeout;
        _fallback = fallback ?? BundledSilhouette;
    }

    /// <summary>Generated once by <see cref="HfSkinImages.Silhouette"/> and cached.</summary>
    public static byte[] BundledSilhouette() => _silhouette ??= HfSkinImages.Silhouette();

    /// <summary>
    /// Only the caller's own cancellation escapes as an exception; every other failure path returns
    /// the fallback skin.
    /// </summary>
    public async Task<HfSkin> GetAsync(string uuid, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace ids return the fallback without any request.
        if (string.IsNullOrWhiteSpace(uuid))
            return Fallback();
        try
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source cancels on either the caller's token or the timeout, so a timeout
            // surfaces as an exception that the catch filter below turns into a fallback.
            cts.CancelAfter(_timeout);
            using HttpResponseMessage response = await _http.GetAsync(HfLinks.Skin(uuid.Trim()), cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Fallback();
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            // A successful status is not enough: the body must also pass IsSkinPng, or the
            // fallback is returned.
            return HfSkinImages.IsSkinPng(bytes) ? new HfSkin(bytes, false) : Fallback();
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached for network errors and timeouts, but skipped when the caller cancelled, so
            // that cancellation propagates.
            return Fallback();
        }
    }

    /// <summary>
    /// Calls the fallback factory on each use; the default factory returns the cached array, so
    /// callers share one byte array.
    /// </summary>
    private HfSkin Fallback() => new(_fallback(), true);
}

/// <summary>Pure image work for the skin service. No IO — testable.</summary>
public static class HfSkinImages
{
    /// <summary>
    /// The fixed eight-byte signature that every PNG file starts with.
    /// </summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Faces painted onto the silhouette: (x, y, width, height, front; false for a top face) in cells of the 64×64 model.</summary>
    private static readonly (int X, int Y, int W, int H, bool Front)[] Fronts =
    [
        (8, 0, 8, 8, false),
        (8, 8, 8, 8, true),
        (20, 16, 8, 4, false),
        (20, 20, 8, 12, true),
        (44, 16, 4, 4, false),
        (44, 20, 4, 12, true),
        (4, 16, 4, 4, false),
        (4, 20, 4, 12, true),
        (20, 48, 4, 4, false),
        (20, 52, 4, 12, true),
        (36, 48, 4, 4, false),
        (36, 52, 4, 12, true),
    ];

    /// <summary>Blocks filled with the body colour: (x, y, width, height) in cells of the 64×64 model.</summary>
    private static readonly (int X, int Y, int W, int H)[] Blocks =
    [
        (0, 0, 32, 16),
        (0, 16, 56, 16),
        (16, 48, 32, 16),
    ];

    /// <summary>PNG signature, a width that is a multiple of 64 and a square or 2:1 canvas — a real skin.</summary>
    public static bool IsSkinPng(byte[] bytes)
    {
        // 24 bytes covers the signature, the IHDR chunk length and type, and the width and height
        // fields at offsets 16 to 23.
        if (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(PngSignature))
            return false;
        // Width and height are read as big-endian 32-bit integers, which is how PNG stores them.
        int width = bytes[16] << 24 | bytes[17] << 16 | bytes[18] << 8 | bytes[19];
        int height = bytes[20] << 24 | bytes[21] << 16 | bytes[22] << 8 | bytes[23];
        // Examples: 64×64 and 128×128 pass, 64×32 passes as the 2:1 layout, 96×96 fails because 96
        // is not a multiple of 64, and 64×128 fails both shape tests.
        return width >= 64 && width % 64 == 0 && (height == width || height * 2 == width);
    }

    /// <summary>PNG square head crop: head pixels + overlay, nearest neighbour. <paramref name="scale"/> is the multiplier over the 8×8 face.</summary>
    public static byte[] Face(byte[] skinPng, int scale)
    {
        using Image<Rgba32> skin = Image.Load<Rgba32>(skinPng);
        // cell is the pixel size of one model cell: 64-wide skins give 1 and 128-wide give 2; Max
        // keeps it at least 1 for images narrower than 64.
        int cell = Math.Max(1, skin.Width / 64);
        using Image<Rgba32> head = new(8 * cell, 8 * cell);
        for (int y = 0; y < 8 * cell; y++)
        {
            for (int x = 0; x < 8 * cell; x++)
            {
                // With cell 2, the base face is read from the 16×16 square at (16,16) and the
                // overlay from the one at (80,16); cell rows 8 to 15 exist in 2:1 skins too.
                Rgba32 layer = skin[(8 * cell) + x, (8 * cell) + y];
                Rgba32 overlay = skin[(40 * cell) + x, (8 * cell) + y];
                head[x, y] = Over(overlay, layer);
            }
        }
        // Nearest-neighbour scaling keeps pixels hard-edged; scale 4 gives a 32×32 PNG whatever
        // the source resolution.
        head.Mutate(c => c.Resize(8 * scale, 8 * scale, KnownResamplers.NearestNeighbor));
        using MemoryStream stream = new();
        head.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>64×64 silhouette in the skin layout. Pixels not listed below stay transparent.</summary>
    public static byte[] Silhouette()
    {
        using Image<Rgba32> image = new(64, 64);
        // The order of the three passes matters: body blocks first, then the listed rectangles
        // cleared, then the front faces painted over both.
        Rgba32 body = new(70, 48, 125, 255);
        Rgba32 front = new(95, 66, 133, 255);
        Rgba32 top = new(121, 86, 183, 255);
        foreach ((int x, int y, int w, int h) in Blocks)
            Fill(image, x, y, w, h, body);
        // default(Rgba32) has zero alpha, so these rectangles become transparent holes in the body
        // blocks.
        foreach ((int x, int y, int w, int h) in (ReadOnlySpan<(int, int, int, int)>)[(0, 0, 8, 8), (24, 0, 8, 8), (0, 16, 4, 4), (12, 16, 8, 4), (36, 16, 8, 4), (52, 16, 4, 4), (16, 48, 4, 4), (28, 48, 8, 4), (44, 48, 4, 4)])
            Fill(image, x, y, w, h, default);
        foreach ((int x, int y, int w, int h, bool isFront) in Fronts)
            Fill(image, x, y, w, h, isFront ? front : top);
        using MemoryStream stream = new();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    private static void Fill(Image<Rgba32> image, int x, int y, int w, int h, Rgba32 color)
    {
        // Fills the half-open rectangle from (x, y) up to but excluding (x+w, y+h).
        for (int row = y; row < y + h; row++)
        {
            for (int col = x; col < x + w; col++)
                image[col, row] = color;
        }
    }

    /// <summary>"<c>top</c> over <c>bottom</c>" by alpha: an overlay pixel doesn't wipe out the base layer one.</summary>
    private static Rgba32 Over(Rgba32 top, Rgba32 bottom)
    {
        // The output is always opaque: an opaque overlay wins outright, and a fully transparent
        // one shows the base colour with alpha forced to 255.
        if (top.A == 255)
            return top;
        if (top.A == 0)
            return new Rgba32(bottom.R, bottom.G, bottom.B, 255);
        // Partial alpha blends linearly: top alpha 128 gives about 0.502, so red 200 over red 100
        // becomes round(100.39 + 49.80) = 150.
        float alpha = top.A / 255f;
        return new Rgba32((byte)Math.Round((top.R * alpha) + (bottom.R * (1 - alpha))), (byte)Math.Round((top.G * alpha) + (bottom.G * (1 - alpha))), (byte)Math.Round((top.B * alpha) + (bottom.B * (1 - alpha))), 255);
    }
}

/// <summary>Server state — the /api/launcher/status feed. Polls while subscribed; a new subscriber gets the last known state immediately.</summary>
public interface IStatusService
{
    /// <summary>The last known state; <see cref="HfStatusKind.Loading"/> until the first refresh lands.</summary>
    HfStatusSnapshot Current { get; }

    /// <summary>Every state change, including <see cref="Current"/> on subscribe; one poll subscription serves all of them.</summary>
    IObservable<HfStatusSnapshot> Updates { get; }

    /// <summary>One probe, right now. A failed probe keeps the last good state for a while.</summary>
    Task<HfStatusSnapshot> RefreshAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Probe results flow through RefreshAsync into the subject, and subscribers read them from the
/// subject, never from the poll sequence itself.
/// </summary>
public sealed class StatusService : IStatusService
{
    /// <summary>How often the status is re-probed.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(30);

    /// <summary>Per-request timeout.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    /// <summary>How long the last known state outlives a failed probe: longer than a missed cycle, not forever.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(90);

    private readonly HttpClient _http;
    private readonly string _url;
    private readonly TimeSpan _timeout;
    private readonly Func<DateTimeOffset> _clock;
    private readonly IObservable<HfStatusSnapshot> _poll;
    /// <summary>
    /// Starts at Loading, so Current and new subscribers see Loading until the first probe
    /// completes.
    /// </summary>
    private readonly System.Reactive.Subjects.BehaviorSubject<HfStatusSnapshot> _subject = new(HfStatusSnapshot.Loading);
    private readonly object _gate = new();
    /// <summary>
    /// Holds the last non-NoData snapshot and the clock time it arrived; both are guarded by _gate
    /// because timer probes and direct RefreshAsync calls can overlap.
    /// </summary>
    private HfStatusSnapshot _lastGood;
    private DateTimeOffset _lastGoodAt;

    public StatusService(HttpClient http, string url = null, TimeSpan? timeout = null, Func<DateTimeOffset> clock = null)
    {
        _http = http;
        _url = url ?? HfLinks.StatusApi;
        _timeout = timeout ?? DefaultTimeout;
        // The stale window is measured with this clock, so a supplied clock fully controls when a
        // cached state expires.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // One shared poll: several subscribers alive at once must not multiply the traffic.
        _poll = System.Reactive.Linq.Observable.RefCount(System.Reactive.Linq.Observable.Publish(System.Reactive.Linq.Observable.Concat(System.Reactive.Linq.Observable.Select(System.Reactive.Linq.Observable.Timer(TimeSpan.Zero, RefreshEvery), _ => System.Reactive.Linq.Observable.FromAsync(RefreshAsync)))));
        // Each subscriber gets the subject, which replays the current value at once, plus a
        // reference on the shared poll, whose values and errors are discarded here. Disposing the
        // subscription releases both, and RefCount stops the timer when the last one goes. Ticks
        // run through Concat, so one probe finishes before the next starts, and the first tick
        // fires immediately.
        Updates = System.Reactive.Linq.Observable.Create<HfStatusSnapshot>(observer => new System.Reactive.Disposables.CompositeDisposable(_subject.Subscribe(observer), _poll.Subscribe(_ => { }, _ => { })));
    }

    public HfStatusSnapshot Current => _subject.Value;

    public IObservable<HfStatusSnapshot> Updates { get; }

    /// <summary>
    /// Can be called directly for an on-demand probe; its result is published to subscribers just
    /// like a timed one.
    /// </summary>
    public async Task<HfStatusSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        HfStatusSnapshot probed;
        try
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_timeout);
            using HttpResponseMessage response = await _http.GetAsync(_url, cts.Token).ConfigureAwait(false);
            // A non-success status yields NoData without reading the body; exceptions from reading
            // or parsing are caught below and also become NoData.
            probed = response.IsSuccessStatusCode ? HfStatusParser.Parse(await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false)) : HfStatusSnapshot.NoData;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested) // timeout, DNS, no network, parse error
        {
            probed = HfStatusSnapshot.NoData;
        }
        HfStatusSnapshot published;
        lock (_gate)
        {
            DateTimeOffset now = _clock();
            // Any parsed kind other than NoData, including Offline, replaces the last good state
            // and resets its age.
            if (probed.Kind != HfStatusKind.NoData)
            {
                _lastGood = probed;
                _lastGoodAt = now;
                published = probed;
            }
            else
            {
                // Example: with the last good state at t=0, a failure at t=60 republishes it and a
                // failure at t=91 publishes NoData. Reuse never resets the age, so the window
                // counts from the last real success.
                published = _lastGood is not null && now - _lastGoodAt <= StaleAfter ? _lastGood : HfStatusSnapshot.NoData;
            }
        }
        // Published outside the lock, so subscriber callbacks never run while _gate is held.
        _subject.OnNext(published);
        return published;
    }
}
