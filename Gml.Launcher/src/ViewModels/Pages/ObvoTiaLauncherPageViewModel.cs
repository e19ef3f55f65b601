/*
 * Drives the main launcher page shown after sign-in. It fills the dashboard from the API (server
 * status, modpack, news, skin), keeps the memory label in step with settings, and runs the
 * verify-then-launch flow for the game. The constructor resolves services, seeds placeholder text,
 * wires the commands and starts five background tasks, and each of those tasks catches its own
 * errors. One CancellationTokenSource, _lifetime, bounds the page: window close, logout or a
 * rejected session cancels it, which ends the 30-second launcher-policy loop and the 15-second
 * device-binding loop and detaches the settings handler. RequiresLauncherUpdate and IsProcessing
 * combine into CanLaunch for binding, and a launch holds IsProcessing true until the game process
 * exits.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.Models.ObvoTia;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;
using Splat;
using Gml.Client.Interfaces;

namespace Gml.Launcher.ViewModels.Pages;

public partial class ObvoTiaLauncherPageViewModel : PageViewModelBase
{
    private readonly IObvoTiaApiService _api;
    private readonly IMinecraftLaunchService _launchService;
    private readonly IStorageService _storageService;
    private readonly ISettingsService _settingsService;
    private readonly IGmlClientManager _gmlManager;
    private readonly ISystemService _systemService;
    private readonly IDiscordPresenceService _discordPresence;
    private readonly MainWindowViewModel _screen;
    /// <summary>
    /// Close signal supplied by the caller. It is handed on unchanged to each LoginPageViewModel
    /// this page navigates to.
    /// </summary>
    private readonly IObservable<bool> _onClosed;
    /// <summary>
    /// Cancelled exactly where the page stops being active. Both watch loops poll it, and the
    /// policy request and the device-binding requests receive its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Starts at the shared default and is replaced by the modpack's value in LoadDataAsync.
    /// UpdateRamLabel reads it each time it recomputes the label.
    /// </summary>
    private int _recommendedRamMb = ObvoTiaModpackDefaults.RecommendedRamMb;
    private bool _isProcessing;
    private bool _requiresLauncherUpdate;

    public ObvoTiaLauncherPageViewModel(
        IScreen screen,
        ObvoTiaSession session,
        IObservable<bool> onClosed,
        IObvoTiaApiService? api = null,
        IMinecraftLaunchService? launchService = null,
        IStorageService? storageService = null,
        ISettingsService? settingsService = null,
        IGmlClientManager? gmlManager = null,
        ISystemService? systemService = null,
        IDiscordPresenceService? discordPresence = null,
        ILocalizationService? localizationService = null)
        : base(screen, localizationService)
    {
        // The screen must be a MainWindowViewModel, because the router and the _gameLaunched
        // subject are reached through this typed field. Any other IScreen makes this cast throw
        // InvalidCastException.
        _screen = (MainWindowViewModel)screen;
        _onClosed = onClosed;
        Session = session;
        // Each service comes from the explicit argument first and then from the Splat locator. If
        // both are null, ServiceNotFoundException is thrown, so construction fails rather than
        // leaving a null dependency.
        _api = api ?? Locator.Current.GetService<IObvoTiaApiService>() ?? throw new Gml.Launcher.Core.Exceptions.ServiceNotFoundException(typeof(IObvoTiaApiService));
        _launchService = launchService ?? Locator.Current.GetService<IMinecraftLaunchService>() ?? throw new Gml.Launcher.Core.Exceptions.ServiceNotFoundException(typeof(IMinecraftLaunchService));
        _storageService = storageService ?? Locator.Current.GetService<IStorageService>() ?? throw new Gml.Launcher.Core.Exceptions.ServiceNotFoundException(typeof(IStorageService));
        _settingsService = settingsService ?? Locator.Current.GetService<ISettingsService>() ?? throw new Gml.Launcher.Core.Exceptions.ServiceNotFoundException(typeof(ISettingsService));
        _gmlManager = gmlManager ?? Locator.Current.GetService<IGmlClientManager>() ?? throw new Gml.Launcher.Core.Exceptions.ServiceNotFoundException(typeof(IGmlClientManager));
        _systemService = systemService ?? Locator.Current.GetService<ISystemService>() ?? throw new Gml.Launcher.Core.Exceptions.ServiceNotFoundException(typeof(ISystemService));
        _discordPresence = discordPresence ?? Locator.Current.GetService<IDiscordPresenceService>() ?? throw new Gml.Launcher.Core.Exceptions.ServiceNotFoundException(typeof(IDiscordPresenceService));

        // Every label starts with placeholder or session-derived text so bindings have values
        // before the asynchronous loads replace them.
        DeviceBindingMessage = "Проверяем привязку устройства...";
        Username = session.Username;
        DonateTierLabel = FormatDonateTier(session.DonateTier);
        SubscriptionLabel = string.Empty;
        SubscriptionWarning = string.Empty;
        SkinUrl = BuildSkinUrl(session.Username);
        // Subscription state is computed once from the session and is not refreshed later on this
        // page.
        ApplySubscriptionState(session.SubscriptionExpiresAt, session.DonateTier);
        ServerStatusLabel = "Загрузка...";
        ServerIp = "server.example";
        ServerOnline = "—";
        SeasonName = string.Empty;
        CurrentEvents = string.Empty;
        ModpackName = "ObvoTia Season";
        ModpackDescription = "Сезонная сборка ObvoTia на NeoForge: оптимизированные моды, уникальные механики, ивенты и экономика. Подключайтесь к server.example и играйте с сообществом.";
        ModpackVersion = "NeoForge 1.21.1";
        LoaderVersion = string.Empty;
        AllocatedRamLabel = "Загрузка памяти…";
        ServerStatusBrush = Brushes.Gray;
        LaunchHeadline = string.Empty;
        LaunchDescription = string.Empty;
        News = new ObservableCollection<ObvoTiaNewsItem>();

        // Launch and Repair share one pipeline and differ only in the forceReinstall flag passed
        // to the launch service and to the Discord presence.
        LaunchCommand = ReactiveCommand.CreateFromTask(() => LaunchInternal(forceReinstall: false));
        RepairCommand = ReactiveCommand.CreateFromTask(() => LaunchInternal(forceReinstall: true));
        LogoutCommand = ReactiveCommand.CreateFromTask(OnLogout);
        OpenWebsiteCommand = ReactiveCommand.Create(OpenWebsite);
        OpenDiscordCommand = ReactiveCommand.Create(OpenDiscord);
        OpenSupportCommand = ReactiveCommand.Create(OpenSupport);
        OpenTelegramCommand = ReactiveCommand.Create(OpenTelegram);
        OpenDonateCommand = ReactiveCommand.Create(OpenDonate);
        // Renew reuses the profile page that OpenWebsite opens.
        OpenRenewCommand = ReactiveCommand.Create(OpenWebsite);
        CheckUpdateCommand = ReactiveCommand.Create(OpenDownloadPage);
        OpenLogsCommand = ReactiveCommand.Create(OpenLogsFolder);
        CopyServerIpCommand = ReactiveCommand.CreateFromTask(CopyServerIpAsync);
        OpenSettingsCommand = ReactiveCommand.CreateFromObservable(() =>
            _screen.Router.Navigate.Execute(new SettingsPageViewModel(_screen, LocalizationService, _settingsService, _gmlManager, _systemService, null, null)));
        OpenNewsCommand = ReactiveCommand.Create<ObvoTiaNewsItem>(OpenNewsItem);

        // Settings changes recompute the memory label with the current recommended RAM.
        _settingsService.SettingsChanged += UpdateRamLabel;
        // When the lifetime ends (close, logout or a rejected session) the settings handler is
        // detached, so the service no longer keeps this page alive.
        _lifetime.Token.Register(() => _settingsService.SettingsChanged -= UpdateRamLabel);
        // On close, the lifetime is cancelled, which detaches the handler and stops both watch
        // loops.
        _onClosed.Subscribe(_ => _lifetime.Cancel());

        // These tasks are started without being awaited. Their results are never observed, so each
        // method catches its own exceptions to keep failures from going unobserved.
        _ = RefreshRamLabelAsync();
        _ = LoadDataAsync();
        _ = InitDiscordRpcAsync();
        _ = WatchLauncherPolicyAsync();
        _ = WatchDeviceBindingAsync();
    }

    public ObvoTiaSession Session { get; }

    [Reactive] public partial string DeviceBindingMessage { get; set; }

    [Reactive] public partial string Username { get; set; }

    [Reactive] public partial string DonateTierLabel { get; set; }

    [Reactive] public partial string SubscriptionLabel { get; set; }

    [Reactive] public partial string SubscriptionWarning { get; set; }

    [Reactive] public partial bool ShowSubscriptionWarning { get; set; }

    [Reactive] public partial bool ShowDonateCta { get; set; }

    [Reactive] public partial string SkinUrl { get; set; }

    [Reactive] public partial string ServerStatusLabel { get; set; }

    [Reactive] public partial string ServerIp { get; set; }

    [Reactive] public partial string ServerOnline { get; set; }

    [Reactive] public partial string SeasonName { get; set; }

    [Reactive] public partial bool HasSeason { get; set; }

    [Reactive] public partial string CurrentEvents { get; set; }

    [Reactive] public partial bool HasEvents { get; set; }

    [Reactive] public partial string ModpackName { get; set; }

    [Reactive] public partial string ModpackDescription { get; set; }

    [Reactive] public partial string ModpackVersion { get; set; }

    [Reactive] public partial string LoaderVersion { get; set; }

    [Reactive] public partial string AllocatedRamLabel { get; set; }

    [Reactive] public partial bool IsServerOnline { get; set; }

    [Reactive] public partial IBrush ServerStatusBrush { get; set; }

    [Reactive] public partial string LaunchHeadline { get; set; }

    [Reactive] public partial string LaunchDescription { get; set; }

    [Reactive] public partial int? LaunchPercentage { get; set; }

    [Reactive] public partial bool IsLaunchIndeterminate { get; set; }

    [Reactive] public partial ObservableCollection<ObvoTiaNewsItem> News { get; set; }

    [Reactive] public partial bool HasNews { get; set; }

    /// <summary>
    /// Raises CanLaunch as well, because CanLaunch is computed from this value and would otherwise
    /// never notify bindings.
    /// </summary>
    public bool RequiresLauncherUpdate
    {
        get => _requiresLauncherUpdate;
        set
        {
            this.RaiseAndSetIfChanged(ref _requiresLauncherUpdate, value);
            this.RaisePropertyChanged(nameof(CanLaunch));
        }
    }

    /// <summary>
    /// Raises IsNotProcessing and CanLaunch too, since both are derived from this field.
    /// </summary>
    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            this.RaiseAndSetIfChanged(ref _isProcessing, value);
            this.RaisePropertyChanged(nameof(IsNotProcessing));
            this.RaisePropertyChanged(nameof(CanLaunch));
        }
    }

    public bool IsNotProcessing => !IsProcessing;

    /// <summary>
    /// True only when no launch is running and no forced update is pending. For example,
    /// IsProcessing false with RequiresLauncherUpdate true gives false.
    /// </summary>
    public bool CanLaunch => IsNotProcessing && !RequiresLauncherUpdate;

    public ICommand LaunchCommand { get; }
    public ICommand RepairCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand OpenDiscordCommand { get; }
    public ICommand OpenSupportCommand { get; }
    public ICommand OpenTelegramCommand { get; }
    public ICommand OpenDonateCommand { get; }
    public ICommand OpenRenewCommand { get; }
    public ICommand CheckUpdateCommand { get; }
    public ICommand OpenLogsCommand { get; }
    public ICommand CopyServerIpCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenNewsCommand { get; }

    /// <summary>
    /// Resolves the final memory choice from the settings, the recommended RAM and the system
    /// maximum, which is cast to int. The label is posted to the UI thread so it is set there
    /// whichever thread raised SettingsChanged.
    /// </summary>
    private void UpdateRamLabel(SettingsInfo settings)
    {
        var finalRam = JvmPresets.Resolve(settings, _recommendedRamMb, (int)_systemService.GetMaxRam());
        Avalonia.Threading.Dispatcher.UIThread.Post(() => AllocatedRamLabel = finalRam.MemoryLabel);
    }
    private async Task RefreshRamLabelAsync()
    {
        try
        {
            // Reads the current settings once. Exceptions are sent to telemetry under the
            // dashboard-memory tag, and the label keeps its previous text.
            UpdateRamLabel(await _settingsService.GetSettings());
        }
        catch (Exception exception)
        {
            SafeTelemetry.CaptureException(exception, "dashboard-memory");
        }
    }

    /// <summary>
    /// Runs in a fixed order: status, modpack, settings-based skin, news, then policy. An exception
    /// at any step skips all later steps and jumps to the catch, which only clears the news.
    /// </summary>
    private async Task LoadDataAsync()
    {
        try
        {
            var status = await _api.GetServerStatusAsync();
            // A null status leaves online count, season and events at their placeholders and only
            // greys out the label.
            if (status is not null)
            {
                // The label falls back from StatusLabel to the raw Status and then to a dash.
                ServerStatusLabel = status.StatusLabel ?? status.Status ?? "—";
                // The address stays fixed here whatever the status response contains.
                ServerIp = "server.example";
                ServerOnline = $"{status.Online}/{status.MaxPlayers}";
                SeasonName = status.SeasonName ?? string.Empty;
                HasSeason = !string.IsNullOrWhiteSpace(SeasonName);
                CurrentEvents = status.CurrentEvents?.Trim() ?? string.Empty;
                HasEvents = !string.IsNullOrWhiteSpace(CurrentEvents);
                // Online only when Status equals ONLINE, ignoring case. Any other value, including
                // null, shows the orange brush.
                IsServerOnline = string.Equals(status.Status, "ONLINE", StringComparison.OrdinalIgnoreCase);
                ServerStatusBrush = IsServerOnline ? Brushes.LimeGreen : Brushes.Orange;
            }
            else
            {
                ServerStatusLabel = "Статус недоступен";
                ServerStatusBrush = Brushes.Gray;
            }

            var modpack = await _api.GetModpackAsync();
            // A blank name keeps the current one. A blank description restores the built-in
            // default text.
            ModpackName = string.IsNullOrWhiteSpace(modpack.Name) ? ModpackName : modpack.Name;
            ModpackDescription = string.IsNullOrWhiteSpace(modpack.Description)
                ? "Сезонная сборка ObvoTia на NeoForge: оптимизированные моды, уникальные механики, ивенты и экономика. Подключайтесь к server.example и играйте с сообществом."
                : modpack.Description;
            ModpackVersion = $"{modpack.Loader} {modpack.LoaderVersion}";
            LoaderVersion = modpack.LoaderVersion;
            // The modpack's recommendation replaces the default before the label is recomputed, so
            // the displayed memory reflects this modpack.
            _recommendedRamMb = modpack.RecommendedRamMb;
            await RefreshRamLabelAsync();

            var settings = await _settingsService.GetSettings();
            // A custom skin file from settings overrides the default URL built in the constructor,
            // but only if that file exists.
            SkinUrl = ResolveSkinUrl(settings.CustomSkinPath, Session.Username);

            var news = await _api.GetNewsAsync();
            // The whole collection is replaced rather than filled item by item. HasNews is
            // recomputed from the new count.
            News = new ObservableCollection<ObvoTiaNewsItem>(news);
            HasNews = News.Count > 0;

            // Runs once here so the update flag is known soon after loading rather than only on
            // the watch loop.
            await RefreshLauncherPolicyAsync();
        }
        catch (Exception exception)
        {
            SafeTelemetry.CaptureException(exception, "dashboard-load");
            News = new ObservableCollection<ObvoTiaNewsItem>();
            HasNews = false;
        }
    }

    /// <summary>
    /// Sets the idle presence only when the setting enables Discord RPC. Any error is ignored,
    /// because presence is optional.
    /// </summary>
    private async Task InitDiscordRpcAsync()
    {
        try
        {
            var settings = await _settingsService.GetSettings();
            if (!settings.DiscordRpcEnabled)
            {
                return;
            }

            _discordPresence.SetIdle();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Maps a possibly null manifest to launch settings. Each missing field falls back to
    /// ObvoTiaModpackDefaults or a fixed value, and a null manifest gives Size 0 with null Version,
    /// Sha256 and MirrorUrl. The archive URL prefers ModsArchiveUrl and falls back to ArchiveUrl.
    /// </summary>
    internal static ModpackLaunchConfig ToLaunchConfig(ModpackResponse? modpackData) => new()
    {
        MinecraftVersion = modpackData?.MinecraftVersion ?? ObvoTiaModpackDefaults.MinecraftVersion,
        LoaderVersion = modpackData?.LoaderVersion ?? ObvoTiaModpackDefaults.LoaderVersion,
        Version = modpackData?.Version,
        Size = modpackData?.Size ?? 0,
        Sha256 = modpackData?.Sha256,
        ModsArchiveUrl = modpackData?.ModsArchiveUrl ?? modpackData?.ArchiveUrl,
        MirrorUrl = modpackData?.MirrorUrl,
        ServerIp = modpackData?.ServerIp ?? "server.example",
        ServerPort = modpackData?.ServerPort ?? ObvoTiaModpackDefaults.ServerPort,
        RecommendedRamMb = modpackData?.RecommendedRamMb ?? ObvoTiaModpackDefaults.RecommendedRamMb
    };

    /// <summary>
    /// Blocks on an empty nickname and on a pending forced update before anything is shown as
    /// processing. After that it verifies access, syncs the skin, sets presence, fetches the
    /// manifest, launches and then waits for the game to exit. The finally block always resets
    /// progress and IsProcessing.
    /// </summary>
    private async Task LaunchInternal(bool forceReinstall)
    {
        if (string.IsNullOrWhiteSpace(Session.Username))
        {
            ShowError("Information", "Не удалось определить игровой ник.");
            return;
        }

        // The policy is refreshed right before the check so it uses a fresh answer instead of the
        // last 30-second poll.
        await RefreshLauncherPolicyAsync();
        if (RequiresLauncherUpdate)
        {
            ShowError("Information", "Обновите лаунчер в настройках");
            return;
        }

        Process? minecraftProcess = null;
        // Set only after the game-launched true signal is about to be sent. This lets finally send
        // the matching false signal only when true was sent.
        bool launchGuardEntered = false;
        try
        {
            IsProcessing = true;
            LaunchHeadline = "Проверка доступа";
            LaunchDescription = "Проверяем ключ и привязку компьютера...";
            LaunchPercentage = null;
            IsLaunchIndeterminate = true;
            // Read live from the machine. This same id is sent to verification and to skin sync.
            var motherboardId = _systemService.GetMotherboardId();
            var verify = await _api.VerifyKeyAsync(
                Session.SavedAccessKey ?? string.Empty,
                motherboardId,
                launcherVersion: GetCurrentLauncherVersion());
            // A failed response with no code is treated as the server being unreachable. The
            // generic catch below shows its fixed message rather than this exception's text.
            if (!verify.Success && string.IsNullOrWhiteSpace(verify.Code))
            {
                throw new InvalidOperationException("Сервер временно недоступен. Повторите запуск позже.");
            }
            // On a rejected session the lifetime is cancelled first, which stops the loops and
            // detaches handlers. The saved session is then cleared so the next start needs a
            // login, and the page returns to login.
            if (!IsServerSessionValid(verify, motherboardId))
            {
                _lifetime.Cancel();
                await _storageService.SetAsync<ObvoTiaSession>(nameof(ObvoTiaSession), null);
                ShowError("Information", verify.Error ?? "Сессия недействительна. Привяжите устройство и войдите заново.");
                _screen.Router.Navigate.Execute(new LoginPageViewModel(_screen, _onClosed));
                return;
            }

            LaunchHeadline = "Синхронизация скина";
            LaunchDescription = "Обновляем ваш скин для всех игроков сервера...";
            var settings = await _settingsService.GetSettings();
            // Skin sync failures are logged and reported as warnings but do not stop the launch.
            try
            {
                await _api.SyncSkinAsync(
                    Session.SavedAccessKey ?? string.Empty,
                    motherboardId,
                    settings.CustomSkinPath);
            }
            catch (Exception skinSyncException)
            {
                Console.Error.WriteLine($"[ObvoTia] Optional skin sync failed: {skinSyncException}");
                SentrySdk.CaptureMessage(
                    $"Optional skin sync failure type={skinSyncException.GetType().Name}",
                    Sentry.SentryLevel.Warning);
            }

            // Presence reflects whether this is a repair or a normal play session. Any error here
            // is ignored.
            try
            {
                if (settings.DiscordRpcEnabled)
                {
                    if (forceReinstall)
                    {
                        _discordPresence.SetRepairing();
                    }
                    else
                    {
                        _discordPresence.SetPlaying();
                    }
                }
            }
            catch
            {
            }

            var modpack = ToLaunchConfig(await _api.GetModpackManifestAsync());

            // Progress<T> captures the synchronization context current at construction. Reports
            // from the launch service are therefore delivered to UpdateLaunchProgress through that
            // context.
            var progress = new Progress<LaunchProgress>(UpdateLaunchProgress);

            await this.ExecuteFromNewThread(async () =>
            {
                // CancellationToken.None is passed, so neither this page's lifetime nor a close
                // request is forwarded to the launch service as a token.
                minecraftProcess = await _launchService.LaunchAsync(Session.Username, modpack, progress, CancellationToken.None, forceReinstall);
            });

            // A null process counts as a launch failure and is reported through the
            // MinecraftException branch.
            if (minecraftProcess is null)
            {
                throw new MinecraftException("Не удалось получить процесс запущенного Minecraft.");
            }

            LaunchHeadline = "Minecraft запущен";
            LaunchDescription = "Лаунчер скрыт в трей до завершения игры";
            LaunchPercentage = 100;
            IsLaunchIndeterminate = false;

            launchGuardEntered = true;
            // Signals the main window view model that the game is running. The matching false is
            // sent in finally.
            await Dispatcher.UIThread.InvokeAsync(() => _screen._gameLaunched.OnNext(true));

            // The method stays here until the game exits, so IsProcessing remains true and
            // CanLaunch false for the whole session.
            await minecraftProcess.WaitForExitAsync();

            // The success toast appears only after a repair run, once the game has closed.
            if (forceReinstall)
            {
                ShowSuccess("Success", "Клиент переустановлен и запущен");
            }
        }
        catch (MinecraftException mcException)
        {
            ShowError("Error", mcException.Message);
            // Telemetry receives only the exception's code and stage, not its message.
            SentrySdk.CaptureMessage(
                $"Launcher failure code={mcException.Code} stage={mcException.Stage}",
                SentryLevel.Error);
        }
        catch (Exception unexpectedException)
        {
            // Unexpected failures show a fixed message to the user. The full exception goes to
            // stderr, and only its type name goes to telemetry.
            Console.Error.WriteLine($"[ObvoTia] Unexpected launch failure: {unexpectedException}");
            ShowError("Error", "Непредвиденная ошибка запуска. Скопируйте диагностику для поддержки.");
            SentrySdk.CaptureMessage(
                $"Launcher unexpected failure type={unexpectedException.GetType().Name}",
                SentryLevel.Error);
        }
        finally
        {
            if (launchGuardEntered)
            {
                await Dispatcher.UIThread.InvokeAsync(() => _screen._gameLaunched.OnNext(false));
            }

            // The process is disposed whether or not the launch succeeded, and disposal is skipped
            // when no process was obtained.
            minecraftProcess?.Dispose();
            IsProcessing = false;
            LaunchHeadline = string.Empty;
            LaunchDescription = string.Empty;
            LaunchPercentage = null;
            IsLaunchIndeterminate = false;
            // Presence returns to idle only if RPC is enabled, and errors here are ignored so the
            // finally block always completes.
            try
            {
                var launchSettings = await _settingsService.GetSettings();
                if (launchSettings.DiscordRpcEnabled)
                {
                    _discordPresence.SetIdle();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Polls the policy every 30 seconds until the lifetime is cancelled. Cancellation during the
    /// delay exits the loop immediately.
    /// </summary>
    private async Task WatchLauncherPolicyAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            await RefreshLauncherPolicyAsync();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Sets RequiresLauncherUpdate only when a policy arrives. A null policy or any exception
    /// leaves the previous value unchanged.
    /// </summary>
    private async Task RefreshLauncherPolicyAsync()
    {
        try
        {
            var policy = await _api.GetLauncherPolicyAsync(_lifetime.Token);
            if (policy is null)
            {
                return;
            }

            var current = GetCurrentLauncherVersion();
            var requiredVersion = policy.CurrentVersion;
            // An update is required only when ForceUpdate is set, a version is given and the local
            // version is older. For example, local 1.2.0 with required 1.3.0 gives true, and 1.3.0
            // with 1.3.0 gives false.
            RequiresLauncherUpdate = policy.ForceUpdate
                                     && !string.IsNullOrWhiteSpace(requiredVersion)
                                     && IsLauncherVersionOlder(current, requiredVersion);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    private static string GetCurrentLauncherVersion() => LauncherVersion.Current;

    /// <summary>
    /// An unparsable local version counts as older, so an update is demanded. An unparsable
    /// required version counts as not older, so nothing is demanded. Parsed versions are compared
    /// component-wise with System.Version.
    /// </summary>
    private static bool IsLauncherVersionOlder(string local, string required)
    {
        if (!Version.TryParse(local, out var localVersion))
        {
            return true;
        }

        if (!Version.TryParse(required, out var requiredVersion))
        {
            return false;
        }

        return localVersion < requiredVersion;
    }

    /// <summary>
    /// A successful verification is valid only when its UserId matches the session's. A failure
    /// still counts as valid when the code is KEY_USED and both the user and the motherboard id
    /// match. For example, KEY_USED on another machine's id is rejected.
    /// </summary>
    private bool IsServerSessionValid(VerifyKeyResponse verify, string motherboardId)
    {
        if (verify.Success)
        {
            return string.Equals(verify.UserId, Session.UserId, StringComparison.Ordinal);
        }

        return string.Equals(verify.Code, "KEY_USED", StringComparison.OrdinalIgnoreCase)
               && string.Equals(verify.UserId, Session.UserId, StringComparison.Ordinal)
               && string.Equals(verify.MotherboardId, motherboardId, StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateLaunchProgress(LaunchProgress progress)
    {
        LaunchHeadline = progress.Headline;
        LaunchDescription = progress.Description;
        LaunchPercentage = progress.Percentage;
        IsLaunchIndeterminate = progress.IsIndeterminate;
    }

    /// <summary>
    /// Cancels the lifetime before clearing the stored session and navigating. This stops the watch
    /// loops and detaches the settings handler. The cancellation token parameter is not used.
    /// </summary>
    private async Task OnLogout(CancellationToken cancellationToken)
    {
        _lifetime.Cancel();
        await _storageService.SetAsync<ObvoTiaSession>(nameof(ObvoTiaSession), null);
        _screen.Router.Navigate.Execute(new LoginPageViewModel(_screen, _onClosed));
    }

    /// <summary>
    /// Copies the address only under the classic desktop lifetime with a main window that exposes a
    /// clipboard. Otherwise, or on an exception, an error toast is shown.
    /// </summary>
    private async Task CopyServerIpAsync()
    {
        try
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(ServerIp);
                ShowSuccess("Success", $"IP скопирован: {ServerIp}");
                return;
            }

            ShowError("Error", "Не удалось скопировать IP");
        }
        catch (Exception ex)
        {
            ShowError("Error", ex.Message);
        }
    }

    /// <summary>
    /// Builds the profile link from the API's base address, so it follows whatever BaseUri the
    /// service reports.
    /// </summary>
    private void OpenWebsite() => OpenUrl(new Uri(_api.BaseUri, "/profile").ToString());

    private void OpenDonate() => OpenUrl("https://server.example/donate");

    private void OpenDownloadPage()
    {
        OpenUrl("https://server.example/download");
        ShowSuccess("Information", "Открыта страница загрузки лаунчера");
    }

    /// <summary>
    /// Creates the logs directory first so the file browser has something to open even before the
    /// first launch.
    /// </summary>
    private void OpenLogsFolder()
    {
        try
        {
            var path = _launchService.GetGameLogsDirectory();
            Directory.CreateDirectory(path);
            OpenPath(path);
        }
        catch (Exception ex)
        {
            ShowError("Error", ex.Message);
        }
    }

    private void OpenDiscord() => OpenUrl("https://discord.gg/example");

    private void OpenSupport() => OpenUrl("https://server.example/support");

    private void OpenTelegram() => OpenUrl("https://t.me/example_server");

    /// <summary>
    /// Silently ignores null items, blank URLs, relative URLs and any scheme other than http or
    /// https. For example, a file: URL opens nothing.
    /// </summary>
    private void OpenNewsItem(ObvoTiaNewsItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.Url))
        {
            return;
        }

        if (!Uri.TryCreate(item.Url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        OpenUrl(uri.AbsoluteUri);
    }
    /// <summary>
    /// Expiry is compared in local dates. No expiry shows an unlimited label. A past date shows the
    /// expired warning. Zero to seven days left shows a countdown, for example 3 days left gives
    /// the three-day text. More than seven days shows no warning. The donate prompt appears only
    /// for the NONE tier and only when no warning is shown.
    /// </summary>
    private void ApplySubscriptionState(DateTime? expiresAt, string donateTier)
    {
        var isNoneTier = string.Equals(donateTier, "NONE", StringComparison.OrdinalIgnoreCase);
        if (!expiresAt.HasValue)
        {
            SubscriptionLabel = "Бессрочно";
            ShowSubscriptionWarning = false;
            SubscriptionWarning = string.Empty;
            ShowDonateCta = isNoneTier;
            return;
        }

        var localExpiry = expiresAt.Value.ToLocalTime();
        SubscriptionLabel = localExpiry.ToString("dd.MM.yyyy");

        // Only calendar days count, so an expiry late today gives 0 and shows the expires-today
        // text.
        var daysLeft = (localExpiry.Date - DateTime.Now.Date).Days;
        if (daysLeft < 0)
        {
            ShowSubscriptionWarning = true;
            SubscriptionWarning = "Подписка истекла — продлите доступ";
            ShowDonateCta = false;
            return;
        }

        if (daysLeft <= 7)
        {
            ShowSubscriptionWarning = true;
            SubscriptionWarning = daysLeft == 0
                ? "Подписка истекает сегодня"
                : $"Подписка истекает через {daysLeft} дн.";
            ShowDonateCta = false;
            return;
        }

        ShowSubscriptionWarning = false;
        SubscriptionWarning = string.Empty;
        ShowDonateCta = isNoneTier;
    }

    /// <summary>
    /// Shell execution hands the URL to the system's default handler, such as the browser.
    /// </summary>
    private static void OpenUrl(string url)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Opens the folder with the platform's file browser command. On any other operating system
    /// nothing happens.
    /// </summary>
    private static void OpenPath(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Process.Start("explorer.exe", path);
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            Process.Start("open", path);
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            Process.Start("xdg-open", path);
        }
    }

    /// <summary>
    /// A local file path is returned as the skin source only when it exists. Otherwise the skin
    /// falls back to the remote render for the username.
    /// </summary>
    private static string ResolveSkinUrl(string? customSkinPath, string username)
    {
        if (!string.IsNullOrWhiteSpace(customSkinPath) && File.Exists(customSkinPath))
        {
            return customSkinPath;
        }

        return BuildSkinUrl(username);
    }

    /// <summary>
    /// The username is escaped before it goes into the URL. A blank name gets the default
    /// character's render.
    /// </summary>
    private static string BuildSkinUrl(string username)
    {
        if (!string.IsNullOrWhiteSpace(username))
        {
            return $"https://mc-heads.net/body/{Uri.EscapeDataString(username)}/128";
        }

        return "https://mc-heads.net/body/MHF_Steve/128";
    }

    /// <summary>
    /// Re-verifies the stored key and the stored motherboard id every 15 seconds. A rejection logs
    /// the user out, and a transient failure shows a retry message and waits the same interval.
    /// </summary>
    private async Task WatchDeviceBindingAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            try
            {
                // Unlike LaunchInternal, this uses the motherboard id saved in the session rather
                // than reading it from the machine again.
                var verify = await _api.VerifyKeyAsync(
                    Session.SavedAccessKey,
                    Session.MotherboardId,
                    _lifetime.Token);
                if (!verify.Success && string.IsNullOrWhiteSpace(verify.Code))
                {
                    throw new InvalidOperationException("Сервер временно недоступен");
                }
                if (!IsServerSessionValid(verify, Session.MotherboardId))
                {
                    DeviceBindingMessage = verify.Error ?? "Привязка устройства больше не действительна";
                    ShowError("Information", DeviceBindingMessage);
                    // OnLogout cancels the lifetime, so the break also matches the loop condition.
                    await OnLogout(_lifetime.Token);
                    break;
                }

                DeviceBindingMessage = $"Устройство привязано к аккаунту {Session.Username}";
                await Task.Delay(TimeSpan.FromSeconds(15), _lifetime.Token);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                DeviceBindingMessage = "Статус привязки недоступен. Повторяем подключение...";
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(15), _lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Matching ignores case because the tier is uppercased first. An unknown tier such as gold is
    /// returned unchanged.
    /// </summary>
    private static string FormatDonateTier(string tier)
    {
        return tier.ToUpperInvariant() switch
        {
            "NONE" => "Игрок",
            "VIP" => "VIP",
            "PREMIUM" => "Premium",
            "ADMIN" => "Админ",
            _ => tier
        };
    }
}
