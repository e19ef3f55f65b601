/*
 * Runs the login page. On construction it tries to resume a stored session without user input,
 * loads the server status, and starts a loop that polls the device-binding status. All three are
 * tied to `_lifetime`, which is cancelled when the window's close signal fires or when the view
 * model navigates to the launcher page. Manual login sends the entered key, this machine's
 * motherboard id and an optional migration proof to the API. If the key is accepted, or if the
 * response is a restorable KEY_USED, it stores a session and navigates. The flows share state only
 * through the storage keys "ObvoTiaSession" and "DeviceBindingSessionV2", so writes made by one
 * flow are seen by the others on their next read.
 */
using Avalonia.Media;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models.ObvoTia;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Gml.Launcher.ViewModels.Pages
{
    public partial class LoginPageViewModel : PageViewModelBase
    {
        /// <summary>
        /// Emits when the window closes. Only its first value is used, to cancel `_lifetime`, and
        /// the same observable is handed on to the launcher page view model.
        /// </summary>
        private readonly IObservable<bool> _onClosed;
        private readonly MainWindowViewModel _screen;
        private readonly IBackendChecker _backendChecker;
        private readonly IStorageService _storageService;
        private readonly ISystemService _systemService;
        private readonly IObvoTiaApiService _api;
        /// <summary>
        /// Setting errors from a collection expression replaces this collection instead of mutating
        /// it, so the Errors setter raises a change notification for the new instance.
        /// </summary>
        private ObservableCollection<string> _errorList = new();
        private bool _isProcessing;
        /// <summary>
        /// Cancelled on window close or on navigation to the launcher. It ends the binding poll
        /// loop and cancels in-flight auto-login, binding and legacy-id calls. Repeated
        /// cancellation has no further effect.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();

        [Reactive] public partial string DeviceBindingMessage { get; set; } = "Устройство не проверено";
        [Reactive] public partial bool IsBindingBusy { get; set; }
        [Reactive] public partial string AccessKey { get; set; } = string.Empty;
        [Reactive] public partial string ServerStatusLabel { get; set; } = "Загрузка...";
        [Reactive] public partial string ServerIp { get; set; } = "play.server.example";
        [Reactive] public partial string ServerOnline { get; set; } = "—";
        [Reactive] public partial bool IsServerOnline { get; set; }
        [Reactive] public partial IBrush ServerStatusBrush { get; set; } = Brushes.Gray;

        public bool IsProcessing
        {
            get => _isProcessing;
            // Also raises IsNotProcessing and IsLoginEnabled, because both are computed from
            // `_isProcessing` and have no notifications of their own.
            set
            {
                this.RaiseAndSetIfChanged(ref _isProcessing, value);
                this.RaisePropertyChanged(nameof(IsNotProcessing));
                this.RaisePropertyChanged(nameof(IsLoginEnabled));
            }
        }

        public ObservableCollection<string> Errors 
        { 
            get => _errorList; 
            set => this.RaiseAndSetIfChanged(ref _errorList, value); 
        }

        public bool IsNotProcessing => !_isProcessing;

        /// <summary>
        /// Reads the backend checker only when the binding re-reads it. That happens when
        /// IsProcessing or AccessKey raises a change, not when the checker's offline state itself
        /// changes.
        /// </summary>
        public bool IsLoginEnabled => IsNotProcessing && !_backendChecker.IsOffline;

        public ICommand LoginCommand { get; }
        public ICommand OpenDeviceBindingCommand { get; }

        internal LoginPageViewModel(
            IScreen screen,
            IObservable<bool> onClosed,
            IObvoTiaApiService? api = null,
            IStorageService? storageService = null,
            ISystemService? systemService = null,
            IBackendChecker? backendChecker = null,
            ILocalizationService? localizationService = null) : base(screen, localizationService)
        {
            // A screen that is not a MainWindowViewModel makes this cast throw
            // InvalidCastException. The cast gives access to the Router used by
            // NavigateToLauncher.
            _screen = (MainWindowViewModel)screen;

            _onClosed = onClosed;
            // Each dependency uses the argument if one was passed, then the Splat locator, and
            // otherwise throws ServiceNotFoundException naming the missing interface.
            _storageService = storageService
                              ?? Locator.Current.GetService<IStorageService>()
                              ?? throw new ServiceNotFoundException(typeof(IStorageService));
            _systemService = systemService
                             ?? Locator.Current.GetService<ISystemService>()
                             ?? throw new ServiceNotFoundException(typeof(ISystemService));
            _api = api
                   ?? Locator.Current.GetService<IObvoTiaApiService>()
                   ?? throw new ServiceNotFoundException(typeof(IObvoTiaApiService));
            _backendChecker = backendChecker
                              ?? Locator.Current.GetService<IBackendChecker>()
                              ?? throw new ServiceNotFoundException(typeof(IBackendChecker));

            LoginCommand = ReactiveCommand.CreateFromTask(OnLoginWithKey);
            OpenDeviceBindingCommand = ReactiveCommand.CreateFromTask(OpenDeviceBindingPageAsync);

            // The key is not part of the IsLoginEnabled expression, but each AccessKey change
            // still re-raises it so bound controls refresh.
            this.WhenAnyValue(x => x.AccessKey).Subscribe(_ => this.RaisePropertyChanged(nameof(IsLoginEnabled)));
            // Auto-login is queued on the UI scheduler instead of running inline, so it starts
            // after the constructor has finished wiring the commands.
            RxApp.MainThreadScheduler.Schedule(CheckAuth);
            // Fire-and-forget. The method catches its own failures and shows them as a gray
            // "unavailable" label.
            _ = LoadServerStatusAsync();
            // Take(1) ensures only the first close signal cancels the lifetime token.
            _onClosed.Take(1).Subscribe(_ => _lifetime.Cancel());
            // Fire-and-forget loop that runs until `_lifetime` is cancelled.
            _ = WatchDeviceBindingAsync();
        }

        private async Task LoadServerStatusAsync()
        {
            try
            {
                var status = await _api.GetServerStatusAsync(false);
                // A null status shows an orange brush. The label depends on the backend checker:
                // "unavailable" when offline, otherwise it keeps the loading text.
                if (status is null)
                {
                    ServerStatusLabel = _backendChecker.IsOffline ? "Сервер недоступен" : "Загрузка...";
                    ServerStatusBrush = Brushes.Orange;
                    return;
                }

                // The label prefers StatusLabel, then the raw Status, then a dash. Example: Status
                // "online", Online 5, MaxPlayers 100 gives "5/100", IsServerOnline true because
                // the comparison ignores case, and a LimeGreen brush.
                ServerStatusLabel = status.StatusLabel ?? status.Status ?? "—";
                ServerIp = "play.server.example";
                ServerOnline = $"{status.Online}/{status.MaxPlayers}";
                IsServerOnline = string.Equals(status.Status, "ONLINE", StringComparison.OrdinalIgnoreCase);
                ServerStatusBrush = IsServerOnline ? Brushes.LimeGreen : Brushes.Orange;
            }
            catch (Exception)
            {
                ServerStatusLabel = "Статус недоступен";
                ServerStatusBrush = Brushes.Gray;
            }
        }

        /// <summary>
        /// Silent auto-login. It reads the stored session, checks the device or a migration proof,
        /// re-verifies the saved key, and then either navigates, shows an error, clears the
        /// session, or leaves everything untouched.
        /// </summary>
        private async void CheckAuth()
        {
            try
            {
                var stored = await _storageService.GetAsync<ObvoTiaSession>("ObvoTiaSession");
                if (stored is null || !stored.IsAuthenticated)
                    return;

                var currentMotherboardId = _systemService.GetMotherboardId();
                // The proof is built before the id comparison. It is non-null only when the stored
                // id matches the legacy id this machine reports.
                var migration = await GetMigrationProofAsync(stored);
                // A session stored under a different motherboard id is resumed only when a
                // legacy-id migration proof backs it.
                if (stored.MotherboardId != currentMotherboardId && migration is null)
                {
                    DeviceBindingMessage = "Не удалось подтвердить прежнюю установку. Используйте подтверждение привязки в личном кабинете.";
                    return;
                }

                var result = await _api.VerifyKeyAsync(
                    stored.SavedAccessKey!,
                    currentMotherboardId,
                    _lifetime.Token,
                    migration: migration);
                // A failure with no code is treated as transient. The stored session is kept and
                // no error is shown.
                if (!result.Success && string.IsNullOrWhiteSpace(result.Code))
                    return;

                if (!IsServerSessionValid(result, stored, currentMotherboardId))
                {
                    // When a migration proof was sent, or the code starts with DEVICE_MIGRATION,
                    // the stored session is kept and the server's message is shown. Any other
                    // rejection deletes the stored session.
                    if (migration is not null || (result.Code?.StartsWith("DEVICE_MIGRATION", StringComparison.Ordinal) ?? false))
                    {
                        Errors = [result.Error ?? "Подтвердите прежнюю установку в личном кабинете."];
                        return;
                    }

                    await _storageService.SetAsync<ObvoTiaSession?>("ObvoTiaSession", null);
                    return;
                }

                // The refreshed session stores the current motherboard id, so later starts compare
                // against this machine instead of the legacy id.
                var refreshed = ObvoTiaSession.FromVerify(result, stored.SavedAccessKey!, currentMotherboardId);
                await _storageService.SetAsync("ObvoTiaSession", refreshed);
                NavigateToLauncher(refreshed);
            }
            catch (Exception)
            {
                // Server unreachable or the saved session unreadable — keep the login form and
                // whatever is stored.
            }
        }

        /// <summary>
        /// The token comes from the ReactiveCommand and is passed to VerifyKeyAsync. The migration
        /// lookup uses `_lifetime` instead.
        /// </summary>
        private async Task OnLoginWithKey(CancellationToken cancellationToken)
        {
            // A blank key shows a hint and returns before IsProcessing is touched.
            if (string.IsNullOrWhiteSpace(AccessKey))
            {
                ShowError("Information", "Введите ключ доступа BLZ-XXXX-XXXX-XXXX");
                return;
            }

            try
            {
                IsProcessing = true;
                Errors.Clear();

                var motherboardId = _systemService.GetMotherboardId();

                // This check runs after IsProcessing is set, so the finally block still resets it
                // on this early return.
                if (_backendChecker.IsOffline)
                {
                    ShowError("Information", "Сервер ObvoTia недоступен. Попробуйте позже.");
                    Errors = ["Сервер ObvoTia недоступен. Попробуйте позже."];

                    return;
                }

                // The previous stored session is used only to build a migration proof. Without
                // one, migration is null and only the key and the current id are sent.
                var previousSession = await _storageService.GetAsync<ObvoTiaSession>("ObvoTiaSession");
                var migration = await GetMigrationProofAsync(previousSession);
                var result = await _api.VerifyKeyAsync(AccessKey, motherboardId, cancellationToken, migration: migration);
                if (!result.Success)
                {
                    // A KEY_USED response whose username is present and whose motherboard id
                    // matches this machine is accepted as a login and stored like a success.
                    if (CanRestoreUsedKeySession(result, motherboardId))
                    {
                        var restoredSession = ObvoTiaSession.FromVerify(result, AccessKey, motherboardId);
                        await _storageService.SetAsync("ObvoTiaSession", restoredSession);
                        NavigateToLauncher(restoredSession);
                        return;
                    }

                    // The shown message falls back from the server's error to its code, then to a
                    // generic rejection text.
                    var message = result.Error ?? result.Code ?? "Ключ не принят";
                    ShowError("Information", message);
                    Errors = [message];
                    return;
                }

                var session = ObvoTiaSession.FromVerify(result, AccessKey, motherboardId);
                await _storageService.SetAsync("ObvoTiaSession", session);
                NavigateToLauncher(session);
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation of the command token, is reported to
                // telemetry and shown. The finally block then clears IsProcessing.
                SafeTelemetry.CaptureException(ex, "login");
                ShowError("Information", ex.Message);
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private async Task OpenDeviceBindingPageAsync()
        {
            // IsBindingBusy keeps repeated clicks from starting overlapping binding requests or
            // opening the browser twice.
            if (IsBindingBusy) return;
            IsBindingBusy = true;
            try
            {
                var motherboardId = _systemService.GetMotherboardId();
                var session = await _storageService.GetAsync<DeviceBindingSession>("DeviceBindingSessionV2");
                // The stored binding session is reused unless it is missing, expired (ExpiresAt at
                // or before now in UTC), or created for another motherboard id. Otherwise a new
                // session, named after the detected platform, is started and stored, and the poll
                // loop picks it up on its next read.
                if (session is null || session.ExpiresAt <= DateTimeOffset.UtcNow || session.MotherboardId != motherboardId)
                {
                    var platform = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
                    session = await _api.StartDeviceBindingAsync(
                        motherboardId,
                        $"Компьютер {platform}",
                        _lifetime.Token);
                    await _storageService.SetAsync("DeviceBindingSessionV2", session);
                }

                DeviceBindingMessage = "Подтвердите привязку в личном кабинете. Ожидаем ответ сайта...";
                // Resolves VerificationPath against the API base URI and opens it through the
                // shell, which normally launches the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = new Uri(_api.BaseUri, session.VerificationPath).ToString(),
                    UseShellExecute = true
                });
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                // Launcher page is closing; do not show a misleading error.
            }
            catch (Exception ex)
            {
                // Any other failure resets the message and shows the exception text. IsBindingBusy
                // is still cleared in finally.
                DeviceBindingMessage = "Не удалось открыть привязку. Повторите попытку.";
                ShowError("Error", ex.Message);
            }
            finally
            {
                IsBindingBusy = false;
            }
        }

        private async Task WatchDeviceBindingAsync()
        {
            // Polls every 3 seconds normally, and every 15 seconds once the device is bound or
            // while the server reports errors.
            while (!_lifetime.IsCancellationRequested)
            {
                var delay = TimeSpan.FromSeconds(3);
                try
                {
                    // The session is read fresh on each pass, so a session created or cleared by
                    // the binding command is noticed without any direct call between them.
                    var session = await _storageService.GetAsync<DeviceBindingSession>("DeviceBindingSessionV2");
                    if (session is not null && session.MotherboardId == _systemService.GetMotherboardId())
                    {
                        var status = await _api.GetDeviceBindingStatusAsync(session, _lifetime.Token);
                        var latest = await _storageService.GetAsync<DeviceBindingSession>("DeviceBindingSessionV2");
                        // If the stored session was replaced or cleared while the status request
                        // was in flight, this result belongs to an old session and is dropped. The
                        // loop then restarts at once, skipping the delay.
                        if (latest?.SessionId != session.SessionId) continue;
                        if (status.Ok)
                        {
                            // Maps the reported state to a message. Any state other than "bound"
                            // or "unbound" counts as still waiting for confirmation on the site.
                            DeviceBindingMessage = status.State switch
                            {
                                "bound" => $"Устройство привязано к аккаунту {status.Username}. Введите ключ доступа для входа.",
                                "unbound" => "Устройство отвязано. Нажмите «Привязать устройство» для новой привязки.",
                                _ => "Ожидаем подтверждение привязки на сайте..."
                            };
                            // An "unbound" state clears the stored binding session, so the next
                            // binding click starts a new one instead of reusing it.
                            if (status.State == "unbound")
                                await _storageService.SetAsync<DeviceBindingSession?>("DeviceBindingSessionV2", null);
                            if (status.Bound)
                                delay = TimeSpan.FromSeconds(15);
                        }
                        else if (status.HttpStatus is 404 or 410)
                        {
                            // HTTP 404 or 410 is treated as a session that no longer exists on the
                            // server. The server's error is shown if present, and the stored
                            // session is cleared.
                            DeviceBindingMessage = status.Error ?? "Сессия истекла. Повторите привязку.";
                            await _storageService.SetAsync<DeviceBindingSession?>("DeviceBindingSessionV2", null);
                        }
                        else
                        {
                            // Other failed responses keep the stored session and slow polling to
                            // 15 seconds until the server answers again.
                            DeviceBindingMessage = "Сервер недоступен. Проверка привязки повторится автоматически.";
                            delay = TimeSpan.FromSeconds(15);
                        }
                    }
                    // This delay observes `_lifetime`, so closing or navigating throws
                    // OperationCanceledException, which is caught below to end the loop.
                    await Task.Delay(delay, _lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception)
                {
                    // Any other exception shows a retry message and waits 15 seconds. Cancellation
                    // during that wait also ends the loop.
                    DeviceBindingMessage = "Не удалось проверить привязку. Повторяем подключение...";
                    // Keep retrying on transient errors.
                    try { await Task.Delay(TimeSpan.FromSeconds(15), _lifetime.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>
        /// Returns a proof only for an authenticated session whose stored id lacks the "BLAZE-V2-"
        /// prefix and equals, ignoring case, the legacy id read on a thread-pool thread. Example:
        /// stored "ABC1", legacy "abc1" yields a proof carrying the saved key and "abc1". A
        /// differing or null legacy id yields null.
        /// </summary>
        private async Task<DeviceMigrationProof?> GetMigrationProofAsync(ObvoTiaSession? session)
        {
            if (session is null || !session.IsAuthenticated)
                return null;
            if (session.MotherboardId.StartsWith("BLAZE-V2-", StringComparison.Ordinal))
                return null;

            var legacyMotherboardId = await Task.Run(_systemService.TryGetLegacyMotherboardId, _lifetime.Token);
            if (!string.Equals(legacyMotherboardId, session.MotherboardId, StringComparison.OrdinalIgnoreCase))
                return null;

            return new DeviceMigrationProof
            {
                PreviousKey = session.SavedAccessKey,
                LegacyMotherboardId = legacyMotherboardId
            };
        }

        /// <summary>
        /// A response confirms the stored session only if it belongs to the same user id, compared
        /// ordinally. That response must be either a success or a restorable KEY_USED for this
        /// motherboard.
        /// </summary>
        private static bool IsServerSessionValid(VerifyKeyResponse verify, ObvoTiaSession session, string motherboardId)
        {
            if (verify.Success)
                return string.Equals(verify.UserId, session.UserId, StringComparison.Ordinal);

            return CanRestoreUsedKeySession(verify, motherboardId) &&
                   string.Equals(verify.UserId, session.UserId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A key that was already used (KEY_USED) may still restore the session
        /// when a username is returned and the motherboard id matches.
        /// </summary>
        private static bool CanRestoreUsedKeySession(VerifyKeyResponse verify, string motherboardId)
        {
            if (!string.Equals(verify.Code, "KEY_USED", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.IsNullOrWhiteSpace(verify.Username))
                return false;

            // Both the code and the motherboard id are compared ignoring case. Example: Code
            // "key_used", Username "x", ids "ab12" and "AB12" give true, while an empty Username
            // gives false.
            return string.Equals(verify.MotherboardId, motherboardId, StringComparison.OrdinalIgnoreCase);
        }

        private void NavigateToLauncher(ObvoTiaSession session)
        {
            // `_lifetime` is cancelled before the page is replaced, so the poll loop and pending
            // binding calls stop. The close observable is passed on so the launcher page can react
            // to the same window close.
            _lifetime.Cancel();
            _screen.Router.Navigate.Execute(new ObvoTiaLauncherPageViewModel(_screen, session, _onClosed));
        }
    }
}
