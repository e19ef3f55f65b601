using Gml.Launcher.Core.Services;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels.Base;

/// <summary>
/// A page shown by the main window's router; the localization service comes from the caller or
/// the locator.
/// </summary>
public abstract class PageViewModelBase(IScreen screen, ILocalizationService? localizationService = null)
    : ViewModelBase, IRoutableViewModel
{
    public IScreen HostScreen { get; } = screen;
    public string UrlPathSegment => GetType().Name;
    public ILocalizationService? LocalizationService { get; } =
        localizationService ?? Locator.Current.GetService<ILocalizationService>();

    /// <summary>A toast on the main window; the title is a resource key such as "Error".</summary>
    protected void ShowError(string title, string message) => Show("#D03E3E", title, message);

    protected void ShowSuccess(string title, string message) => Show("#2E9E5B", title, message);

    private void Show(string color, string title, string message) =>
        (HostScreen as MainWindowViewModel)?.Manager
        .CreateMessage(true, color, LocalizationService?.GetString(title) ?? title, message)
        .Dismiss()
        .WithDelay(TimeSpan.FromSeconds(3))
        .Queue();

    /// <summary>Loads what the page shows once it is on screen; a page with nothing to load is ready.</summary>
    public virtual Task PrepareAsync() => Task.CompletedTask;

    /// <summary>Runs the work on a pool thread and waits for it.</summary>
    protected Task ExecuteFromNewThread(Func<Task> action) => Task.Run(action);
}
