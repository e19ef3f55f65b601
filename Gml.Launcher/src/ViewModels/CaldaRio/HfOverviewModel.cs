/*
 * Drives the main screen's play button, progress bar and automatic version choice from the page's
 * own properties. Start starts the server info, version picker and welcome models. It then re-runs
 * the version pick whenever the profile list, the selection or the picker's advice changes, and
 * maps the page's processing state, percent and step texts onto button and bar properties. Picking
 * stays off until the remembered choice has been read, which Start begins without waiting, and all
 * handlers run on the main thread scheduler.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Gml.Dto.Profile;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Components;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;
using Splat;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// Модель главного экрана. Большая часть состояния (процесс загрузки, сборки, запуска, строка статуса,
/// список версий) уже приходит готовыми свойствами <see cref="ListViewModel"/> и
/// <see cref="OverviewPageViewModel"/>, поэтому модель не дублирует их, а связывает эти свойства с
/// кнопкой «Играть» и полосой загрузки.
/// </summary>
public sealed partial class HfOverviewModel : ReactiveObject, IHfScreenModel
{
    /// <summary>Новостей в ленте главной.</summary>
    public const int NewsInRow = 3;

    /// <summary>Хранилище для запомненного выбора сборки.</summary>
    private readonly IStorageService? _storage;

    public HfOverviewModel(OverviewPageViewModel page, HfServerInfoModel? info = null)
    {
        Page = page;
        Info = info ?? HfServerInfoModel.FromServices(NewsInRow);
        _storage = Splat.Locator.Current.GetService<IStorageService>();
        // The picker and the welcome model share the same storage service, which is null when none
        // is registered.
        Picker = new HfVersionPicker(page, Splat.Locator.Current.GetService<IHardwareProbe>(), _storage);
        Welcome = new HfWelcomeModel(Picker, _storage);
        GoNewsCommand = ReactiveCommand.Create(() =>
        {
            // Does nothing when the page is hosted by some other screen.
            if (page.HostScreen is MainWindowViewModel main) HfNav.Show(main, HfSection.News);
        });
    }

    public OverviewPageViewModel Page { get; }

    /// <summary>Лента новостей и статус сервера под кнопкой играть — общий у главной и страницы новостей.</summary>
    public HfServerInfoModel Info { get; }

    /// <summary>Выбор версии.</summary>
    public HfVersionPicker Picker { get; }

    /// <summary>Приветственный экран.</summary>
    public HfWelcomeModel Welcome { get; }

    /// <summary>Кнопка «Играть» активна: что-то выбрано, а параллельного сценария нет.</summary>
    [Reactive] public partial bool CanPlay { get; private set; }

    /// <summary>Идёт сценарий: кнопка скрыта, на её месте полоса.</summary>
    [Reactive] public partial bool IsBusy { get; private set; }

    /// <summary>Сценария нет: кнопка играть на месте.</summary>
    [Reactive] public partial bool IsIdle { get; private set; } = true;

    /// <summary>Значение общей полосы, 0–100.</summary>
    [Reactive] public partial double MeterValue { get; private set; }

    /// <summary>Полоса бегает «вхолостую» — процента нет.</summary>
    [Reactive] public partial bool MeterIndeterminate { get; private set; }

    /// <summary>Подпись над общей полосой (<see cref="HfPlayProgress"/>).</summary>
    [Reactive] public partial string SignLabel { get; private set; } = string.Empty;

    /// <summary>Строка этапа под полосой.</summary>
    [Reactive] public partial string StepLine { get; private set; } = string.Empty;

    public ReactiveCommand<Unit, Unit> GoNewsCommand { get; }

    /// <summary>
    /// Переустановка доступна при выбранном профиле, без идущего сценария и с активным бэкендом.
    /// </summary>
    public static bool CanReinstallWith(bool hasProfile, bool busy, bool backendActive) =>
        hasProfile && !busy && backendActive;

    public IDisposable Start()
    {
        var disposables = new CompositeDisposable(
            Info.Start(),
            Picker.Start(),
            Welcome.Start());

        // Список профилей или выбор изменились — подобрать версию заново.
        disposables.Add(Page.ListViewModel.WhenAnyValue(l => l.Profiles, l => l.SelectedProfile)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => PickVersion()));

        // Подбор пришёл позже профилей — подобрать версию заново.
        disposables.Add(Picker.WhenAnyValue(p => p.Advice)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => PickVersion()));

        // CombineLatest emits only after both sides have a value; WhenAnyValue supplies one at
        // once, so the button and bar are set right after Start.
        disposables.Add(Page.WhenAnyValue(p => p.IsProcessing, p => p.LoadingPercentage,
                p => p.Headline, p => p.Description)
            .CombineLatest(Page.ListViewModel.WhenAnyValue(l => l.SelectedProfile))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x =>
            {
                var ((isProcessing, percent, headline, description), profile) = x;

                IsBusy = isProcessing;
                IsIdle = !isProcessing;
                // Needs both a selected profile and no running scenario, so a null selection keeps
                // the button off even when idle.
                CanPlay = profile != null && !isProcessing;

                // Без процента полоса бегает, пока идёт сценарий.
                MeterIndeterminate = isProcessing && percent == null;
                // With a null percent the value drops to 0; with 42 the bar shows 42.
                // MeterIndeterminate is true only for a null percent while processing.
                MeterValue = percent ?? 0;
                SignLabel = HfPlayProgress.SignLabel(percent);
                StepLine = HfPlayProgress.Step(headline, description);
            }));

        LoadChoiceAsync();
        return disposables;
    }

    /// <summary>
    /// Выбирает профиль по подбору и запомненному выбору (<see cref="HfVersionChoice"/>), когда выбор
    /// прочитан и сценария нет.
    /// </summary>
    private void PickVersion()
    {
        var list = Page.ListViewModel;
        // Triggers that arrive before the choice is read, during a scenario, or with an empty or
        // missing list are ignored; the load completion calls this once more.
        if (!_choiceLoaded || Page.IsProcessing || list.Profiles is not { Count: > 0 } profiles) return;

        var picked = HfProfilePick.Pick(profiles, Picker.Advice, HfVersionChoice.Peek());
        // Assigning the selection re-enters this method through the profile subscription; when
        // Pick returns the same instance again, the reference check ends that pass without another
        // assignment.
        if (picked != null && !ReferenceEquals(picked, list.SelectedProfile))
            list.SelectedProfile = picked;
    }

    /// <summary>
    /// Set only on the main thread, once the stored choice has been read or failed to read.
    /// </summary>
    private bool _choiceLoaded;

    /// <summary>Прочитать запомненный выбор и подобрать версию.</summary>
    private async Task LoadChoiceAsync()
    {
        // A failed read is only reported to Sentry, so picking is still unlocked afterwards.
        try { await HfVersionChoice.GetAsync(_storage); }
        catch (Exception ex) { SentrySdk.CaptureException(ex); }

        // Marshals back to the main thread because the flag and SelectedProfile are otherwise
        // touched only from main-thread handlers.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            _choiceLoaded = true;
            PickVersion();
        });
    }
}
