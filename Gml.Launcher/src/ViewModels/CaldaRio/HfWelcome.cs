/*
 * Drives a welcome screen that sets every installed version side by side and records which one the
 * next launch uses. HfWelcomeModel.Start listens to throttled changes of the picker's versions,
 * advice and hardware and to the static HfWelcomeRequest stream, and both paths lead to Refresh.
 * Refresh opens the screen on its own once when the stored flag is not set, again whenever
 * HfWelcomeRequest.Ask was called, and otherwise only re-renders it while it is open. Open
 * rebuilds the HfWelcomeColumn list from the picker's cards, carrying the ticked version across
 * rebuilds by name. GoAsync passes the ticked card to the picker's SelectCommand and stores the
 * flag; preview pictures are decoded once per URI and shared through a static cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Core.Services;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// One version of the comparison: its preview picture, name, hardware floor
/// and plain-words line.
/// </summary>
public sealed partial class HfWelcomeColumn(HfProfileCard card, int index) : ReactiveObject
{
    /// <summary>One decoded file per preview and process – the screens reopen often.</summary>
    private static readonly Dictionary<string, Bitmap?> Loaded = new();

    public HfProfileCard Card { get; } = card;

    public string Title => Card.Title.ToUpperInvariant();

    /// <summary>Position from left to right.</summary>
    public int Index { get; } = index;

    /// <summary>
    /// Computed once at construction from the card's name and RAM; later card changes need a new
    /// column.
    /// </summary>
    public IReadOnlyList<string> Points { get; } = HfWelcome.Points(card.GmlName, card.Ram);

    /// <summary>A version without lines of its own still carries the tip.</summary>
    public bool ShowHint => Points.Count == 0 && Card.HasHint;

    /// <summary>
    /// Decoded at construction through the shared cache, so reopening the screen reuses earlier
    /// bitmaps.
    /// </summary>
    public Bitmap? Picture { get; } = Load(HfWelcome.Picture(card.GmlName));

    public bool Recommended => Card.Recommended;

    /// <summary>Which one the next launch uses.</summary>
    [Reactive]
    public partial bool IsChosen { get; set; }

    /// <summary>
    /// Looks the URI up in the cache, otherwise decodes the asset; a failed decode is stored as
    /// null, so that asset is not retried and the column shows no picture.
    /// </summary>
    private static Bitmap? Load(string? uri)
    {
        // The lock makes lookup and insert one step on the static dictionary shared by all
        // columns.
        lock (Loaded)
        {
            if (Loaded.TryGetValue(uri, out var cached)) return cached;

            Bitmap? bitmap = null;
            try
            {
                using var stream = AssetLoader.Open(new Uri(uri), null!);
                bitmap = new Bitmap(stream);
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            Loaded[uri] = bitmap;
            return bitmap;
        }
    }
}

/// <summary>
/// The launcher's side to the welcome screen: the home page asks for it and
/// the shell, which owns the window, answers.
/// </summary>
public static class HfWelcomeRequest
{
    /// <summary>
    /// A Subject does not replay, so an Ask with no subscriber yet is lost from the stream; the
    /// _pending flag keeps it for Take on the next Refresh.
    /// </summary>
    private static readonly Subject<Unit> Asked = new();
    private static bool _pending;

    public static IObservable<Unit> Requests => Asked;

    public static void Ask()
    {
        // Set before publishing, so the Refresh caused by this signal finds the request through
        // Take.
        _pending = true;
        Asked.OnNext(Unit.Default);
    }

    /// <summary>Whether some part of the launcher asked since the last look.</summary>
    public static bool Take()
    {
        // Read and cleared together: any number of asks before one look yield a single true.
        var asked = _pending;
        _pending = false;
        return asked;
    }
}

/// <summary>
/// The shell's side: the welcome screen itself – every version next to
/// each other with its name, what it can run on and the launcher's
/// advice, and which one will launch.
/// </summary>
public sealed partial class HfWelcomeModel : ReactiveObject
{
    /// <summary>
    /// Holds "1" once the user has confirmed a version on the welcome screen.
    /// </summary>
    private const string StorageKey = "HfWelcomeSeen";

    private readonly HfVersionPicker _picker;
    private readonly IStorageService? _storage;

    /// <summary>Unknown until the saved flag said otherwise – never flash the screen over a returning user.</summary>
    private bool _seen = true;

    /// <summary>The welcome already appeared this run – it never pops up again on its own.</summary>
    private bool _shownThisRun;

    public HfWelcomeModel(HfVersionPicker picker, IStorageService? storage)
    {
        Columns = new ObservableCollection<HfWelcomeColumn>();

        _picker = picker;
        _storage = storage;

        ChooseCommand = ReactiveCommand.Create<HfWelcomeColumn>(Choose);
        GoCommand = ReactiveCommand.CreateFromTask(GoAsync);
    }

    public ObservableCollection<HfWelcomeColumn> Columns { get; }

    [Reactive]
    public partial bool IsOpen { get; private set; }

    /// <summary>Where this PC stands on its own, shown at the bottom.</summary>
    [Reactive]
    public partial string PcLine { get; private set; } = string.Empty;

    [Reactive]
    public partial bool HasPcLine { get; private set; }

    public ReactiveCommand<HfWelcomeColumn, Unit> ChooseCommand { get; }

    public ReactiveCommand<Unit, Unit> GoCommand { get; }

    /// <summary>Pops the welcome up at the first launch, and lets the home page ask for it again.</summary>
    public IDisposable Start()
    {
        var subscriptions = new CompositeDisposable();

        // The versions and the advice land a moment after the window does,
        // and only then do the columns know what will launch.
        subscriptions.Add(_picker.WhenAnyValue(p => p.HasVersions, p => p.Advice, p => p.Hardware)
            .Throttle(TimeSpan.FromMilliseconds(400))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Refresh()));

        // An explicit request also goes through Refresh, which opens the screen only when versions
        // are ready.
        subscriptions.Add(HfWelcomeRequest.Requests
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Refresh()));

        // Not awaited; until it finishes _seen stays true, so Refresh does not open the screen on
        // its own.
        LoadSeenAsync();
        return subscriptions;
    }

    /// <summary>Opens the welcome with everything known so far.</summary>
    public void Open()
    {
        // Keeps the user's tick across a rebuild by version name while the screen is open; a fresh
        // open starts from the version selected now.
        var choice = IsOpen ? Columns.FirstOrDefault(c => c.IsChosen)?.Card.GmlName : null;

        Columns.Clear();
        // Order sets the left-to-right order, and each column's Index is its position in it.
        var cards = HfWelcome.Order(_picker.Versions);
        // The version shown here is the one the next launch uses.
        choice ??= cards.FirstOrDefault(c => c.Selected)?.GmlName
                   ?? cards.FirstOrDefault(c => c.Recommended)?.GmlName;
        for (var i = 0; i < cards.Count; i++)
        {
            Columns.Add(new HfWelcomeColumn(cards[i], i)
            {
                IsChosen = string.Equals(cards[i].GmlName, choice, StringComparison.Ordinal),
            });
        }

        // Something always stands there.
        if (Columns.Count > 0 && !Columns.Any(c => c.IsChosen)) Columns[0].IsChosen = true;

        var pc = HfWelcome.PcLine(_picker.Hardware);
        // The prefix is added only when the hardware line is non-empty, so an unknown PC shows no
        // line.
        PcLine = pc.Length > 0 ? "Твой ПК: " + pc : string.Empty;
        HasPcLine = PcLine.Length > 0;

        IsOpen = true;
        // Stops the automatic opening for the rest of the run even if the screen is closed without
        // confirming.
        _shownThisRun = true;
    }

    /// <summary>
    /// Decides whether the welcome opens: on its own once, the first time
    /// the versions are ready, and after that only when something
    /// explicitly asks for it.
    /// </summary>
    private void Refresh()
    {
        // Nothing opens with fewer than two versions or during a download; a pending Ask stays in
        // the flag for a later Refresh.
        if (!_picker.HasVersions || !_picker.CanSwitch) return;

        // On a first run, loading sets _seen false and _shownThisRun is false, so the screen opens
        // once; later changes reach only the IsOpen branch.
        if (HfWelcomeRequest.Take() || (!_seen && !_shownThisRun))
        {
            Open();
            return;
        }

        // While open, new versions, advice or hardware re-render the columns and the tick is kept.
        if (IsOpen) Open();
    }

    private void Choose(HfWelcomeColumn column)
    {
        foreach (var version in Columns)
        {
            // Compares by reference, so exactly the clicked column ends up ticked.
            version.IsChosen = ReferenceEquals(version, column);
        }
    }

    /// <summary>
    /// Switches to the ticked version – what the next launch uses from now
    /// on – and closes the screen.
    /// </summary>
    private async Task GoAsync()
    {
        // Read before closing, because Open rebuilds Columns.
        var chosen = Columns.FirstOrDefault(c => c.IsChosen);
        IsOpen = false;
        // Set in memory before the save, so the screen does not reopen on its own this run even if
        // storage fails.
        _seen = true;

        try
        {
            // Skips the switch when the ticked version is already the current one.
            if (chosen != null && !chosen.Card.Selected) await _picker.SelectCommand.Execute(chosen.Card);
            if (_storage != null) await _storage.SetAsync(StorageKey, "1");
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }
    }

    private async Task LoadSeenAsync()
    {
        // Starts as true, so a failed read also keeps the screen from opening on its own.
        var seen = true;
        try
        {
            // No storage counts as seen; a missing or different stored value counts as not seen.
            seen = _storage == null || await _storage.GetAsync<string>(StorageKey) == "1";
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }

        // Applied on the main thread, where Refresh and the commands run; if versions are not
        // ready yet, the throttled subscription opens the screen later.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            _seen = seen;
            Refresh();
        });
    }
}
