using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;

namespace Gml.Launcher.Views.Pages;

public partial class LoginPageView : ReactiveUserControl<LoginPageViewModel>
{
    public LoginPageView()
    {
        this.WhenActivated(_ =>
        {
        });

        // Loading the XAML builds the key box that the KeyDown handler is wired to. It listens on
        // the tunnel pass, so it sees Ctrl+V before the box's own paste does.
        AvaloniaXamlLoader.Load(this);
        this.FindControl<TextBox>("AccessKeyBox")!.AddHandler(KeyDownEvent, AccessKeyBox_OnKeyDown, RoutingStrategies.Tunnel);
    }

    private async void AccessKeyBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl+V or Cmd+V is handled; any other key returns before touching the clipboard, so
        // normal typing in the key box is unaffected.
        if (e.Key is not Key.V || (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))) return;
        if (DataContext is not LoginPageViewModel viewModel) return;
        // Handled while the event is still routing, so the box's own paste does not run as well.
        e.Handled = true;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var text = clipboard is null ? null : await clipboard.GetTextAsync();
        if (string.IsNullOrWhiteSpace(text)) return;

        // The pasted text replaces the whole key rather than inserting at the caret, and is
        // trimmed so stray whitespace never reaches AccessKey.
        viewModel.AccessKey = text.Trim();
    }
}
