/*
 * Keeps a dropdown of version cards in step with the overview page's profile list. Start
 * subscribes to the list's profiles and selected profile and rebuilds the cards on the main thread
 * whenever either changes. It also starts a one-time background hardware read whose advice goes
 * into the next rebuild. The page's IsProcessing flag gates switching and closes the dropdown
 * while busy. Choosing a card saves the choice and sets the list's selected profile, which
 * triggers a rebuild through that same subscription; nothing updates until Start is called, and
 * disposing its result stops the updates.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// Dropdown of game versions in the launcher's Overview page: every profile
/// rendered as a card with its info, the recommended one marked, and a
/// one-click change. Switching re-binds the existing profile picker.
/// </summary>
public sealed partial class HfVersionPicker : ReactiveObject
{
    /// <summary>
    /// Overview page whose ListViewModel holds the profiles and whose IsProcessing flag blocks
    /// switching.
    /// </summary>
    private readonly OverviewPageViewModel _game;
    /// <summary>
    /// Optional; without it LoadAdviceAsync returns at once and the placeholder advice stays.
    /// </summary>
    private readonly IHardwareProbe? _hardware;
    private readonly IStorageService? _storage;

    public HfVersionPicker(OverviewPageViewModel game, IHardwareProbe? hardware, IStorageService? storage)
    {
        Versions = new ObservableCollection<HfProfileCard>();
        // Placeholder advice until LoadAdviceAsync replaces it; cards built before then rank
        // versions against it.
        Advice = new HfAdvice(null, ShadersOk: false);

        _game = game;
        _hardware = hardware;
        _storage = storage;

        // CanSwitch starts false, so selecting is disabled until Start's IsProcessing subscription
        // reports the page idle.
        SelectCommand = ReactiveCommand.CreateFromTask<HfProfileCard>(
            SelectAsync, this.WhenAnyValue(x => x.CanSwitch));
        // Opening needs both an idle page and at least two versions; with a single card the
        // dropdown cannot open.
        ToggleCommand = ReactiveCommand.Create(() => { IsOpen = !IsOpen; },
            this.WhenAnyValue(x => x.CanSwitch, x => x.HasVersions, (free, many) => free && many));
        CloseCommand = ReactiveCommand.Create(() => { IsOpen = false; });
    }

    /// <summary>One card per installed version.</summary>
    public ObservableCollection<HfProfileCard> Versions { get; }

    /// <summary>What the launcher advises for this hardware.</summary>
    [Reactive]
    public partial HfAdvice Advice { get; private set; }

    /// <summary>What the launcher can see of this machine.</summary>
    [Reactive]
    public partial HfHardware Hardware { get; private set; } = HfHardware.Unknown;

    /// <summary>
    /// True only with two or more cards, i.e. something to switch to.
    /// </summary>
    [Reactive]
    public partial bool HasVersions { get; private set; }

    /// <summary>The selected version, for the toggle button.</summary>
    [Reactive]
    public partial string CurrentTitle { get; private set; } = string.Empty;

    [Reactive]
    public partial bool HasCurrent { get; private set; }

    /// <summary>Tip line of the selected version.</summary>
    [Reactive]
    public partial string Hint { get; private set; } = string.Empty;

    [Reactive]
    public partial bool HasHint { get; private set; }

    /// <summary>Whether the selected version is the launcher's pick.</summary>
    [Reactive]
    public partial bool CurrentIsAdvised { get; private set; }

    /// <summary>Whether switching is possible right now: no download going.</summary>
    [Reactive]
    public partial bool CanSwitch { get; private set; }

    [Reactive]
    public partial bool IsOpen { get; private set; }

    public ReactiveCommand<HfProfileCard, Unit> SelectCommand { get; }

    public ReactiveCommand<Unit, Unit> ToggleCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>
    /// Subscribes and kicks off the hardware read.
    /// </summary>
    public IDisposable Start()
    {
        var subscriptions = new CompositeDisposable();

        var list = _game.ListViewModel;
        // WhenAnyValue emits the current values on subscribing, so the cards are built
        // immediately; ObserveOn keeps Versions, which the view binds to, on the main thread.
        subscriptions.Add(list.WhenAnyValue(l => l.Profiles, l => l.SelectedProfile)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => Rebuild()));

        subscriptions.Add(_game.WhenAnyValue(g => g.IsProcessing)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(busy =>
            {
                CanSwitch = !busy;
                // A starting download shuts the dropdown so no card can be picked mid-download.
                if (busy) IsOpen = false;
            }));

        // Not awaited: Start returns at once and the advice arrives later; failures are reported
        // inside the method.
        LoadAdviceAsync();
        return subscriptions;
    }

    private void Rebuild()
    {
        var list = _game.ListViewModel;
        // A null profile list counts as empty, giving no cards, HasVersions false and HasCurrent
        // false.
        var cards = HfProfileCards.Build(
            list.Profiles ?? new ObservableCollection<Gml.Dto.Profile.ProfileReadDto>(),
            Advice,
            list.SelectedProfile?.Name);

        // Refilled in place so bindings to this same collection instance see the new cards.
        Versions.Clear();
        foreach (var card in cards) Versions.Add(card);
        // One card gives false: the toggle stays disabled.
        HasVersions = Versions.Count > 1;

        // Header values come from the card marked Selected; with no match the title and hint are
        // empty and CurrentIsAdvised is false.
        var current = cards.FirstOrDefault(c => c.Selected);
        CurrentTitle = current?.Title ?? string.Empty;
        HasCurrent = current != null;
        Hint = current?.Hint ?? string.Empty;
        HasHint = Hint.Length > 0;
        CurrentIsAdvised = current?.Recommended ?? false;
    }

    /// <summary>
    /// Switches to the chosen version and remembers the choice.
    /// </summary>
    private async Task SelectAsync(HfProfileCard card)
    {
        // Closed before the busy check so the dropdown shuts even when the switch is refused.
        IsOpen = false;
        if (_game.IsProcessing) return;

        try
        {
            // The version is remembered by the profile's name.
            var saving = HfVersionChoice.SetAsync(_storage, HfProfilePick.Remember(card.GmlName, Advice));
            // Setting this fires the Start subscription, which rebuilds the cards with the new
            // selection while the save is still running.
            _game.ListViewModel.SelectedProfile = card.Profile;
            await saving;
        }
        catch (Exception e)
        {
            // Reported instead of rethrown, so the command does not end in an error.
            SentrySdk.CaptureException(e);
        }
    }

    private async Task LoadAdviceAsync()
    {
        if (_hardware == null) return;
        try
        {
            var hardware = await _hardware.ReadAsync();
            var advice = HardwareAdvisor.Advise(hardware);
            // The read may finish off the main thread; the properties and Versions are set on it,
            // and Rebuild reruns so the cards pick up the new recommendation.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                Hardware = hardware;
                Advice = advice;
                Rebuild();
            });
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }
    }
}
