/*
 * Backs the news page: builds or takes the shared news and server status model with Limit items,
 * and Start only starts that model and returns its disposable.
 */
using System;
using System.Reactive;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.CaldaRio;

/// <summary>
/// Модель страницы «Новости»: лента новостей и статус сервера на сетку из <see cref="Limit"/> карточек.
/// </summary>
public sealed class HfNewsModel : IHfScreenModel
{
    /// <summary>Новостей на странице.</summary>
    public const int Limit = 12;

    public HfNewsModel(HfNewsPageViewModel page, HfServerInfoModel? info = null)
    {
        Page = page;
        Info = info ?? HfServerInfoModel.FromServices(Limit);
    }

    public HfNewsPageViewModel Page { get; }
    public HfServerInfoModel Info { get; }

    /// <summary>«Открыть на сайте».</summary>
    public ReactiveCommand<string, Unit> OpenUrlCommand { get; } = ReactiveCommand.Create<string>(HfSession.OpenLink);

    public IDisposable Start() => Info.Start();
}
