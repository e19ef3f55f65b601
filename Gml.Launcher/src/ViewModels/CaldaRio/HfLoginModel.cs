/*
 * Mirrors the login page's error list into one message and lets the user back out of two-factor
 * entry, while the page itself performs the login. Start starts the server info model, then tracks
 * whichever Errors collection the page currently holds, moving its change handler over when the
 * collection is replaced. Disposing the result also unhooks the last tracked collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// Модель экрана входа: показывает первую ошибку входа страницы над полями и отменяет ввод кода 2FA.
/// Сам вход выполняет страница (<see cref="LoginPageViewModel.LoginCmd"/>).
/// </summary>
public sealed partial class HfLoginModel : ReactiveObject, IHfScreenModel
{
    public HfLoginModel(LoginPageViewModel page, HfServerInfoModel? info = null)
    {
        Page = page;
        // With no model given, one is built from services asking for zero news items, where the
        // news and main screens pass their card counts.
        Info = info ?? HfServerInfoModel.FromServices(0);

        CancelTwoFactorCommand = ReactiveCommand.Create(() =>
        {
            Page.TwoFactorCode = string.Empty;
            Page.Is2FaVisible = false;
        });
    }

    public LoginPageViewModel Page { get; }
    public HfServerInfoModel Info { get; }
    public ReactiveCommand<Unit, Unit> CancelTwoFactorCommand { get; }

    /// <summary>Текст текущей ошибки входа; <c>null</c>, когда ошибки нет.</summary>
    [Reactive] public partial string? Error { get; private set; }

    [Reactive] public partial bool HasError { get; private set; }

    public IDisposable Start()
    {
        var disposables = new CompositeDisposable(Info.Start());

        ObservableCollection<string>? watched = null;
        void OnChanged(object? s, NotifyCollectionChangedEventArgs e)
        {
            // Takes the first non-blank entry, so ["", "Wrong password"] yields "Wrong password";
            // with no list or only blank entries Error becomes null and HasError false.
            Error = watched?.FirstOrDefault(err => !string.IsNullOrWhiteSpace(err));
            HasError = Error != null;
        }

        disposables.Add(Page.WhenAnyValue(p => p.Errors).Subscribe(list =>
        {
            if (watched != null) watched.CollectionChanged -= OnChanged;
            watched = list;
            if (watched != null) watched.CollectionChanged += OnChanged;
            // Recomputes at once for the new list, since no change event fires for the entries it
            // already holds; the arguments are not used.
            OnChanged(null, null!);
        }));
        disposables.Add(Disposable.Create(() =>
        {
            if (watched != null) watched.CollectionChanged -= OnChanged;
        }));
        return disposables;
    }
}
