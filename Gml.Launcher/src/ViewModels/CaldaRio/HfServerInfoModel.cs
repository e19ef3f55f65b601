/*
 * Turns server status snapshots and polled news into bindable properties for the main screen.
 * Apply maps one status snapshot onto the status and pelena properties. The constructor calls it
 * once, and Start subscribes it to status updates on the UI scheduler. LoadNewsAsync fetches news
 * once and rebuilds News, Latest and the message flags; Start runs it at once and then every
 * NewsEvery, one load at a time. Either part is skipped when its service is null, and the
 * disposable from Start must be disposed to stop both.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Views.CaldaRio.Controls;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Gml.Launcher.ViewModels.CaldaRio
{
    /// <summary>
    /// Сводка сервера для главного экрана CaldaRio: статус и пелена из <see cref="IStatusService"/>,
    /// последние новости — опросом <see cref="INewsService"/> каждые <see cref="NewsEvery"/>.
    /// <para>
    /// <see cref="Apply"/> — снимок -> состояние, без сети; <see cref="LoadNewsAsync"/> — сам запрос
    /// новостей. <see cref="Clock"/> — источник текущего времени.
    /// </para>
    /// </summary>
    public sealed partial class HfServerInfoModel : ReactiveObject
    {
        /// <summary>Шаг опроса новостей.</summary>
        public static readonly TimeSpan NewsEvery = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Uppercasing the pelena title follows Russian casing rules rather than the thread's
        /// current culture.
        /// </summary>
        static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

        readonly IStatusService? _status;
        readonly INewsService? _news;
        readonly Func<DateTimeOffset> _clock;
        /// <summary>
        /// Passed to the news service as the item count on every load.
        /// </summary>
        readonly int _newsLimit;

        public HfServerInfoModel(IStatusService? status, INewsService? news, Func<DateTimeOffset>? clock = null, int newsLimit = 10)
        {
            _status = status;
            _news = news;
            // Without a supplied clock, relative news dates are measured from DateTimeOffset.Now.
            _clock = clock ?? (static () => DateTimeOffset.Now);
            _newsLimit = newsLimit;
            // Each card click hands its Url to HfSession.OpenLink, which ignores anything that is
            // not an absolute http or https address.
            OpenNewsCommand = ReactiveCommand.Create<HfNewsCard>(static card => HfSession.OpenLink(card.Url));

            // Сразу показать текущий снимок статуса, если он уже есть, иначе — загрузку.
            Apply(status?.Current ?? HfStatusSnapshot.Loading);
        }

        /// <summary>
        /// Модель из сервисов сервис-локатора; без сервиса соответствующая часть сводки не
        /// обновляется. Новости не запрашиваются при <paramref name="newsLimit"/> не больше нуля.
        /// </summary>
        public static HfServerInfoModel FromServices(int newsLimit)
            => new(
                Locator.Current.GetService<IStatusService>(),
                newsLimit > 0 ? Locator.Current.GetService<INewsService>() : null,
                Clock,
                newsLimit);

        /// <summary>Источник текущего момента; подменяется в тестах — отн. даты считаются от него.</summary>
        public static Func<DateTimeOffset> Clock { get; set; } = static () => DateTimeOffset.Now;

        #region Статус и пелена

        /// <summary>Строка статуса сервера.</summary>
        [Reactive]
        public partial string? StatusLine { get; private set; } = "Проверяем…";

        /// <summary>Короткая строка онлайна; пустая, если её нет.</summary>
        [Reactive]
        public partial string? OnlineLine { get; private set; } = string.Empty;

        /// <summary>Есть ли строка онлайна.</summary>
        [Reactive]
        public partial bool HasOnlineLine { get; private set; }

        /// <summary>Точка статуса по виду снимка.</summary>
        [Reactive]
        public partial HfDotState Dot { get; private set; } = HfDotState.Waiting;

        /// <summary>Пелена есть только при статусе Online, см. <see cref="HfPelenaView.From"/>.</summary>
        [Reactive]
        public partial bool HasPelena { get; private set; }

        /// <summary>
        /// Pelena title in Russian uppercase; empty when there is no pelena.
        /// </summary>
        [Reactive]
        public partial string? PelenaTitle { get; private set; } = string.Empty;

        /// <summary>
        /// Trend text; when it is null, HasPelenaTrend is false.
        /// </summary>
        [Reactive]
        public partial string? PelenaTrend { get; private set; }

        [Reactive]
        public partial bool HasPelenaTrend { get; private set; }

        [Reactive]
        public partial string PelenaShort { get; private set; } = string.Empty;

        [Reactive]
        public partial bool PelenaShowBar { get; private set; }

        /// <summary>Доля заполнения полосы, 0..100 — для ProgressBar.Value.</summary>
        [Reactive]
        public partial double PelenaPercent { get; private set; }

        /// <summary>Состояние точки для вида статуса; неизвестный вид — Unknown.</summary>
        public static HfDotState DotFor(HfStatusKind kind) => kind switch
        {
            HfStatusKind.Online => HfDotState.Online,
            HfStatusKind.Offline => HfDotState.Offline,
            HfStatusKind.Loading => HfDotState.Waiting,
            _ => HfDotState.Unknown,
        };

        /// <summary>
        /// Состояние <paramref name="snapshot"/> -> видимые свойства: чистый отображающий переход,
        /// без сети и без таймеров.
        /// </summary>
        public void Apply(HfStatusSnapshot snapshot)
        {
            StatusLine = HfStrings.StatusLine(snapshot);
            // A null short status becomes an empty string, so OnlineLine is never null after Apply
            // and the length check below can run.
            OnlineLine = HfStrings.StatusShort(snapshot) ?? string.Empty;
            HasOnlineLine = OnlineLine.Length > 0;
            Dot = DotFor(snapshot.Kind);

            // Pelena data is read only for Online snapshots. For every other kind, pelena is null
            // and the lines below reset all pelena properties to their empty defaults, hiding a
            // pelena left over from an earlier Online snapshot.
            var pelena = snapshot.Kind == HfStatusKind.Online ? HfPelenaView.From(snapshot.Pelena) : null;

            HasPelena = pelena is not null;
            PelenaTitle = pelena?.Title.ToUpper(Ru) ?? string.Empty;
            PelenaTrend = pelena?.Trend;
            HasPelenaTrend = PelenaTrend is not null;
            PelenaShort = pelena?.Short ?? string.Empty;
            PelenaShowBar = pelena?.ShowBar ?? false;
            // Fraction is scaled to the ProgressBar range, so 0.42 becomes 42; with no pelena the
            // value is 0.
            PelenaPercent = (pelena?.Fraction ?? 0d) * 100d;
        }

        #endregion

        #region Новости

        /// <summary>Новости из последнего ответа; пусто до первой загрузки.</summary>
        public ObservableCollection<HfNewsCard> News { get; } = [];

        /// <summary>
        /// Text from HfNewsCard.Message for the last response; HasNewsMessage follows whether it is
        /// null.
        /// </summary>
        [Reactive]
        public partial string? NewsMessage { get; private set; }

        [Reactive]
        public partial bool HasNewsMessage { get; private set; }

        [Reactive]
        public partial bool HasNews { get; private set; }

        /// <summary>Первая новость из ответа — плитка «последняя новость»; без новостей — null.</summary>
        [Reactive]
        public partial HfNewsCard? Latest { get; private set; }

        [Reactive]
        public partial bool HasLatest { get; private set; }

        /// <summary>Открыть новость в браузере (строка новости и ссылка плитки).</summary>
        public ReactiveCommand<HfNewsCard, Unit> OpenNewsCommand { get; }

        /// <summary>
        /// Одна загрузка новостей по сети: ответ -> коллекция, сообщение и плитка последней новости.
        /// </summary>
        public async Task LoadNewsAsync()
        {
            // Without a news service the call does nothing, and every news property keeps its
            // value.
            if (_news is null)
            {
                return;
            }

            // If loading throws, the exception leaves before News is touched, so the previous list
            // stays on screen.
            var result = await _news.LoadAsync(_newsLimit);
            // The current time is read after the response arrives, so each card's relative date is
            // measured from the moment of loading.
            var now = _clock();

            // The list is replaced, not merged: each load clears the old cards first.
            News.Clear();

            foreach (var item in result.Items)
            {
                News.Add(HfNewsCard.From(item, now));
            }

            NewsMessage = HfNewsCard.Message(result);

            HasNewsMessage = NewsMessage is not null;
            HasNews = News.Count > 0;
            // Latest is the first card in response order.
            Latest = News.Count > 0 ? News[0] : null;
            HasLatest = Latest is not null;
        }
        #endregion

        #region Опрос

        /// <summary>
        /// Оживить сводку: статус — событием <c>Updates</c> на потоке UI, новости — таймером
        /// каждые <see cref="NewsEvery"/>, по одной загрузке за раз. Возвращает подписки,
        /// которые нужно освободить вместе с владельцем модели.
        /// </summary>
        public IDisposable Start()
        {
            // Holds both subscriptions so a single Dispose stops status updates and news polling
            // together.
            var subscriptions = new CompositeDisposable();

            if (_status is not null)
            {
                // ObserveOn moves each snapshot onto the UI scheduler before Apply sets bound
                // properties. The empty error handler stops an error from being rethrown, and the
                // subscription ends after it.
                subscriptions.Add(_status.Updates
                    .ObserveOn(RxApp.MainThreadScheduler!)
                    .Subscribe(Apply, static _ => { }));
            }

            if (_news is not null)
            {
                // The timer fires at once and then every NewsEvery. Each tick becomes a load that
                // starts only on subscription, and Concat subscribes to the next only after the
                // previous one completes, so ticks during a slow load wait instead of overlapping.
                // A failed load is dropped and the next tick loads again.
                subscriptions.Add(Observable
                    .Timer(TimeSpan.Zero, NewsEvery, RxApp.MainThreadScheduler!)
                    .Select(_ => Observable.FromAsync(LoadNewsAsync).Catch(Observable.Empty<Unit>()))
                    .Concat()
                    .Subscribe(static _ => { }, static _ => { }));
            }

            return subscriptions;
        }

        #endregion
    }
}
