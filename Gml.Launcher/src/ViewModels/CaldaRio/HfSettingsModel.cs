/*
 * Turns a SettingsPageViewModel into a settings screen that mirrors the page's memory and
 * window-mode values, lists the optional mods of the selected profile and offers a reinstall.
 * Start wires every subscription, each moved onto the main thread scheduler, and returns one
 * disposable that ends them all, including the current mods watch. The Ram setter writes user
 * changes back into the page, and page notifications refresh the display through ShowRam. Profile
 * or state changes of the last overview page on the navigation stack recompute the memory mark,
 * the command availability and, through RebuildMods, the mods view model and its rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Gml.Client.Interfaces;
using Gml.Dto.Mods;
using Gml.Dto.Profile;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Gml.Launcher.ViewModels.CaldaRio;

public sealed partial class HfSettingsModel : ReactiveObject, IHfScreenModel
{
    private readonly IGmlClientManager? _gml;
    private readonly ISystemService? _system;
    /// <summary>
    /// Holds the subscription to the current ModsPageViewModel; assigning a new one disposes the
    /// previous, and Start adds it to its composite so disposing Start's result ends it too.
    /// </summary>
    private readonly SerialDisposable _modsWatch = new();

    /// <summary>
    /// Profile the current Mods view model was built for, compared by reference so repeated
    /// notifications for the same profile keep the existing mods and rows.
    /// </summary>
    private ProfileReadDto? _modsFor;
    /// <summary>
    /// Memory mark in MB for the selected profile, or null when there is none; MarkOnSlider clamps
    /// it before use.
    /// </summary>
    private int? _markMb;
    private double _ram;
    /// <summary>
    /// Becomes true once the page has an installation folder and a nonzero maximum; until then the
    /// Ram setter ignores writes.
    /// </summary>
    private bool _loaded;
    private bool _applying;

    public HfSettingsModel(SettingsPageViewModel page, IHardwareProbe? hardware = null)
    {
        Page = page;
        _gml = Locator.Current.GetService<IGmlClientManager>();
        _system = Locator.Current.GetService<ISystemService>();

        // The most recent overview page on the router stack; when there is none, the picker, mods
        // and reinstall stay unavailable because Start wires none of their watches.
        Game = page.MainViewModel.Router.NavigationStack.OfType<OverviewPageViewModel>().LastOrDefault();
        HasGame = Game != null;
        Picker = Game == null
            ? null
            : new HfVersionPicker(Game,
                hardware ?? Locator.Current.GetService<IHardwareProbe>(), Locator.Current.GetService<IStorageService>());

        // Runs the mods page's toggle on the row's mod, does nothing while Mods is null, and is
        // enabled only while CanMods is true.
        ToggleModCommand = ReactiveCommand.Create<HfModRow>(row => Mods?.ChangeOptionalModState.Execute(row.Mod),
            this.WhenAnyValue(x => x.CanMods));
        ToggleMoreCommand = ReactiveCommand.Create(() => { ShowMore = !ShowMore; });
        CompareCommand = ReactiveCommand.Create(() =>
        {
            HfWelcomeRequest.Ask();
            HfNav.Show(page.MainViewModel, HfSection.Play);
        });
        // Leaves the settings page first and only then starts the reinstall on the overview page.
        Reinstall = new HfConfirmModel(() =>
        {
            var game = Game;
            if (game == null)
            {
                return;
            }
            Page.GoBackCommand.Execute(null);
            game.ReinstallCommand.Execute(null);
        }, this.WhenAnyValue(x => x.CanReinstall));
    }

    public SettingsPageViewModel Page { get; }

    public OverviewPageViewModel? Game { get; }

    public bool HasGame { get; }

    public HfVersionPicker? Picker { get; }

    public double Ram
    {
        get => _ram;
        set
        {
            // Drops writes before loading, non-positive values and changes under half a unit; for
            // example, with _ram at 4096, 4096.3 is ignored and 4097 is applied.
            if (!_loaded || value <= 0 || Math.Abs(value - _ram) < 0.5)
            {
                return;
            }
            _ram = value;
            _applying = true;
            try
            {
                Page.RamValue = value;
                // Marks the value as dynamic when it lands on the clamped profile mark.
                Page.DynamicRamValue = HfRamMark.IsOnMark(value, MarkOnSlider);
            }
            finally
            {
                _applying = false;
            }
            // Ram is not a [Reactive] property, so it raises the change itself.
            this.RaisePropertyChanged();
            ShowRam();
        }
    }

    [Reactive] public partial string RamText { get; private set; } = string.Empty;

    [Reactive] public partial bool HasMark { get; private set; }

    [Reactive] public partial double MarkFraction { get; private set; }

    [Reactive] public partial bool IsWindowed { get; private set; }

    [Reactive] public partial ModsPageViewModel? Mods { get; private set; }

    public ObservableCollection<HfModRow> ModRows { get; } = new();

    [Reactive] public partial bool HasMods { get; private set; }

    [Reactive] public partial bool CanMods { get; private set; }

    public ReactiveCommand<HfModRow, System.Reactive.Unit> ToggleModCommand { get; }

    [Reactive] public partial bool ShowMore { get; private set; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> ToggleMoreCommand { get; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CompareCommand { get; }

    public HfConfirmModel Reinstall { get; }

    [Reactive] public partial bool CanReinstall { get; private set; }

    /// <summary>
    /// Clamps the mark to the slider's maximum; for example, a mark of 8192 with MaxRamValue 6144
    /// gives 6144, and no mark gives null.
    /// </summary>
    private int? MarkOnSlider =>
        _markMb is { } mark ? (int)Math.Min(mark, Page.MaxRamValue) : null;

    public IDisposable Start()
    {
        var disposable = new CompositeDisposable(_modsWatch);

        disposable.Add(Page
            .WhenAnyValue(p => p.RamValue, p => p.DynamicRamValue, p => p.MinRamValue, p => p.MaxRamValue,
                p => p.InstallationFolder)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                // Recomputed on any change of the five watched page values.
                _loaded = Page.InstallationFolder != null && Page.MaxRamValue != 0;
                ShowRam();
            }));

        disposable.Add(Page.WhenAnyValue(p => p.IsFullScreen)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(full => IsWindowed = !full));

        var game = Game;
        if (game != null)
        {
            // Picker is never null here, because the constructor builds it whenever Game is set.
            disposable.Add(Picker!.Start());

            disposable.Add(game.ListViewModel
                .WhenAnyValue(l => l.Profiles, l => l.SelectedProfile)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    _markMb = HfRamMark.ProfileMb(game.ListViewModel.SelectedProfile);
                    ShowRam();
                    RebuildMods();
                }));

            // WhenAnyValue emits current values on subscribe, so CombineLatest produces a first
            // result at once and then one per change of either side.
            disposable.Add(game.WhenAnyValue(g => g.IsModsButtonVisible, g => g.IsProcessing)
                .CombineLatest(game.ListViewModel.WhenAnyValue(l => l.SelectedProfile))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    var (_, busy) = x.First;
                    var selected = x.Second;
                    // The mods-button flag is discarded here; RebuildMods reads it directly from
                    // the game.
                    CanMods = !busy && game.BackendIsActive;
                    CanReinstall = HfOverviewModel.CanReinstallWith(selected is not null, busy, game.BackendIsActive);
                    RebuildMods();
                }));
        }

        return disposable;
    }

    /// <summary>
    /// Shows the page's memory: the slider value (unless it is the one being written), its text in
    /// gigabytes and the mark's place on the slider.
    /// </summary>
    private void ShowRam()
    {
        if (!_applying && Math.Abs(Page.RamValue - _ram) >= 0.5)
        {
            _ram = Page.RamValue;
            this.RaisePropertyChanged(nameof(Ram));
        }
        RamText = (_ram / 1024).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " ГБ";
        var span = Page.MaxRamValue - Page.MinRamValue;
        HasMark = MarkOnSlider is { } mark && mark >= Page.MinRamValue && span > 0;
        MarkFraction = HasMark ? (MarkOnSlider!.Value - Page.MinRamValue) / span : 0;
    }

    private void RebuildMods()
    {
        ProfileReadDto? profile;
        var game = Game;
        // Mods apply only while the mods button is visible and the backend is active; otherwise
        // the profile is null and the rows are cleared.
        profile = game is { IsModsButtonVisible: true, BackendIsActive: true }
            ? game.ListViewModel.SelectedProfile
            : null;

        if (ReferenceEquals(profile, _modsFor))
        {
            return;
        }
        _modsFor = profile;

        ModRows.Clear();
        HasMods = false;

        // A mods view model is built only when the profile and both services exist; a null Mods
        // sets the serial slot to null, which disposes the old watch.
        Mods = profile is null || _gml is null || _system is null
            ? null
            : new ModsPageViewModel(Page.MainViewModel, profile, game!.User, _gml, _system);

        _modsWatch.Disposable = Mods?
            .WhenAnyValue(m => m.ProfileOptionalMods, m => m.OptionalModsDetails)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                // The whole row list is rebuilt from both lists whenever either of them changes.
                ModRows.Clear();
                foreach (var row in HfModRow.Build(x.Item1, x.Item2))
                {
                    ModRows.Add(row);
                }
                HasMods = ModRows.Count > 0;
            });
    }
}
