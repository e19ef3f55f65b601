/*
 * Backs the profile page: shows the user's nick, loads a skin image once per model, and logs out.
 * The logout command is enabled only while the main page on the stack is not processing, or always
 * if there is none. Start kicks off the skin load and returns nothing to dispose.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;
using Splat;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// Модель страницы «Профиль»: ник, изображение скина и выход из аккаунта.
/// </summary>
public sealed partial class HfProfileModel : ReactiveObject, IHfScreenModel
{
    private readonly ISkinService? _skins;
    private readonly IStorageService? _storage;

    public HfProfileModel(ProfilePageViewModel page, ISkinService? skins = null)
    {
        Page = page;
        _skins = skins ?? Splat.Locator.Current.GetService<ISkinService>();
        _storage = Splat.Locator.Current.GetService<IStorageService>();
        Nick = page.LauncherUser.Name;

        // Выход доступен, пока на главной не идёт сценарий.
        var home = page.HostScreen is MainWindowViewModel main ? HfNav.Home(main.Router) : null;
        IObservable<bool> idle = home?.WhenAnyValue(h => h.IsProcessing).Select(busy => !busy) ?? Observable.Return(true);
        LogoutCommand = ReactiveCommand.CreateFromTask(LogoutAsync,
            idle.ObserveOn(RxApp.MainThreadScheduler));
    }

    public ProfilePageViewModel Page { get; }

    /// <summary>Ник вошедшего пользователя.</summary>
    public string Nick { get; }

    /// <summary>Изображение скина пользователя.</summary>
    [Reactive] public partial Bitmap? Body { get; private set; }

    /// <summary>Скина нет — показан образ по умолчанию.</summary>
    [Reactive] public partial bool HasNoSkin { get; private set; }

    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }

    public IDisposable Start()
    {
        LoadAsync();
        return Disposable.Empty;
    }

    /// <summary>
    /// Without storage or a main window host the command completes without doing anything;
    /// otherwise the session helper gets a factory for a fresh login page.
    /// </summary>
    private Task LogoutAsync()
        => _storage != null && Page.HostScreen is MainWindowViewModel main
            ? HfSession.LogoutAsync(_storage, main.Router, () => new LoginPageViewModel(main, main.OnClosed))
            : Task.CompletedTask;

    private async Task LoadAsync()
    {
        // The Body check makes later Start calls skip the load once an image is set.
        if (_skins == null || Body != null) return;
        try
        {
            var skin = await _skins.GetAsync(Page.LauncherUser.Uuid);
            // Лицевая сторона скина собирается в фоне.
            var front = await Task.Run(() => SkinViewer.GetFront(new MemoryStream(skin.Png), 16));

            // The Bitmap and HasNoSkin are set on the main thread, after decoding has finished off
            // it.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                Body = new Bitmap(new MemoryStream(front));
                HasNoSkin = skin.IsFallback;
            });
        }
        catch (Exception ex)
        {
            // Any failure, whether in the fetch or the decoding, is only reported; Body stays null
            // and HasNoSkin is left unchanged.
            SentrySdk.CaptureException(ex);
        }
    }
}
