/*
 * Sizes the main launcher window to the screen it is on and hides it while a game runs. When first
 * opened, it scales a 1000×600 design to the current screen's working area and centers it. On
 * later moves it refits only if the screen's bounds or scaling changed, and keeps the window
 * inside the working area. It follows the view model's GameLaunched stream to hide or show itself,
 * and reports closing through the view model's OnClosed subject.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Gml.Launcher.ViewModels;
using ReactiveUI;
using System;

namespace Gml.Launcher.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    private const double DesignWidth = 1000;
    private const double DesignHeight = 600;
    private PixelRect? _activeScreenBounds;
    private double _activeScreenScaling;
    /// <summary>
    /// Guards against re-entry, because setting Position inside FitToCurrentScreen can raise
    /// PositionChanged, which calls this method again.
    /// </summary>
    private bool _isFittingToScreen;
    private IDisposable? _gameSubscription;

    public MainWindow()
    {
        this.WhenActivated(d => { });
        InitializeComponent();
        Opened += (_, _) => FitToCurrentScreen(true);
        PositionChanged += (_, _) => FitToCurrentScreen(false);
    }

    private void FitToCurrentScreen(bool centerWindow)
    {
        if (_isFittingToScreen)
        {
            return;
        }

        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            return;
        }

        // A move within the same screen skips the refit. The 0.001 tolerance avoids exact equality
        // on the double scaling.
        if (!centerWindow && _activeScreenBounds == screen.Bounds &&
            Math.Abs(_activeScreenScaling - screen.Scaling) < 0.001)
        {
            return;
        }

        _isFittingToScreen = true;
        try
        {
            _activeScreenBounds = screen.Bounds;
            _activeScreenScaling = screen.Scaling;

            // Avalonia works in device-independent pixels, so the working area
            // is converted from physical pixels using the display scale.
            var scaling = screen.Scaling > 0 ? screen.Scaling : 1;
            var work = screen.WorkingArea;
            var workWidth = work.Width / scaling;
            var workHeight = work.Height / scaling;
            // The 32 leaves a 16-unit margin on each side, and Max(…, 1) keeps the scale positive.
            // For example, a 1366×728 area at scaling 1 gives min(1.334, 1.16) = 1.16, so the
            // window is 1160×696. A 1920×1040 area is capped at 1.2, giving 1200×720.
            var fitScale = Math.Min(1.2, Math.Min((Math.Max(workWidth - 32, 1)) / DesignWidth, (Math.Max(workHeight - 32, 1)) / DesignHeight));
            Width = DesignWidth * fitScale;
            Height = DesignHeight * fitScale;
            // The minimum sizes never exceed the fitted size, even on small screens.
            MinWidth = Math.Min(640, Width);
            MinHeight = Math.Min(384, Height);

            // Position and WorkingArea are in physical pixels, so the size is converted back
            // before centering or clamping.
            var actualWidth = (int)Math.Round(Width * scaling);
            var actualHeight = (int)Math.Round(Height * scaling);
            // The Max(...) bound keeps the clamp's upper limit at or above its lower limit when
            // the window is wider than the working area, which Math.Clamp requires.
            var x = centerWindow
                ? work.X + Math.Max(0, (work.Width - actualWidth) / 2)
                : Math.Clamp(Position.X, work.X, Math.Max(work.X, work.Right - actualWidth));
            var y = centerWindow
                ? work.Y + Math.Max(0, (work.Height - actualHeight) / 2)
                : Math.Clamp(Position.Y, work.Y, Math.Max(work.Y, work.Bottom - actualHeight));
            Position = new PixelPoint(x, y);
        }
        finally
        {
            _isFittingToScreen = false;
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Drops the previous view model's subscription, so a replaced view model no longer shows
        // or hides this window.
        _gameSubscription?.Dispose();

        if (DataContext is MainWindowViewModel vm)
        {
            _gameSubscription = vm.GameLaunched.Subscribe(isActive =>
            {
                // Hide and Show are posted so they run on the UI thread, whichever thread the
                // stream emits on.
                Dispatcher.UIThread.Post(() =>
                {
                    if (isActive)
                    {
                        Hide();
                    }
                    else
                    {
                        Show();
                    }
                });
            });
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _gameSubscription?.Dispose();
        SendCloseEvent();
        base.OnClosed(e);
    }

    private void SendCloseEvent()
    {
        // Nothing is sent when DataContext is not a MainWindowViewModel.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.OnClosed.OnNext(false);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Only drag when the press lands on a rectangle
        if (e.Source is Rectangle)
        {
            BeginMoveDrag(e);
        }
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        SendCloseEvent();
    }

    private void ToggleScenePreview(object? sender, RoutedEventArgs e)
    {
        var launcherContent = this.FindControl<RoutedViewHost>("LauncherContent")!;
        // The shade follows the content's visibility. The button label switches between "View
        // scene" and "Return to launcher".
        launcherContent.IsVisible = !launcherContent.IsVisible;
        this.FindControl<Rectangle>("SceneShade")!.IsVisible = launcherContent.IsVisible;
        this.FindControl<Button>("ScenePreviewButton")!.Content = launcherContent.IsVisible ? "Посмотреть сцену" : "Вернуться в лаунчер";
    }

    private void OpenEnvironment(object? sender, RoutedEventArgs e)
    {
        this.FindControl<Control>("EnvironmentOverlay")!.IsVisible = true;
    }

    private void CloseEnvironment(object? sender, RoutedEventArgs e)
    {
        this.FindControl<Control>("EnvironmentOverlay")!.IsVisible = false;
    }
}
