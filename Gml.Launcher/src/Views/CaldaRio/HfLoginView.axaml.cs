/*
 * Moves keyboard focus to the code box during the two-factor step and to the login box otherwise,
 * tracking the view model only while the view is attached.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Gml.Launcher.ViewModels.CaldaRio;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views.CaldaRio;

public partial class HfLoginView : HfPageView<LoginPageViewModel, HfLoginModel>
{
    private IDisposable? _focus;

    public HfLoginView() => InitializeComponent();

    protected override HfLoginModel CreateModel(LoginPageViewModel page) => new(page);

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        if (ViewModel is not { } vm)
        {
            return;
        }

        // WhenAnyValue also emits the current value at once, so the step already showing gets
        // focus on attach as well as after each switch.
        _focus = vm.WhenAnyValue(p => p.Is2FaVisible).Subscribe(twoFactor =>
        {
            // Posting at Loaded priority lets the visibility bindings show the target box first,
            // since a hidden box cannot take focus.
            Dispatcher.UIThread.Post(() => this.Get<TextBox>(twoFactor ? nameof(CodeBox) : nameof(LoginBox)).Focus(), DispatcherPriority.Loaded);
        });
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);

        // Ends the subscription so a detached view stops reacting to step changes.
        _focus?.Dispose();
        _focus = null;
    }
}
