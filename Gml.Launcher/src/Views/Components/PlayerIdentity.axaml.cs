/*
 * Shows a player's name brush, and when the presentation reports a subscription with a linear
 * gradient, animates a repeating copy of that gradient as a sliding shimmer. Listen keeps a single
 * PropertyChanged subscription to the current Presentation while attached and none while detached.
 * Changes to Presentation, attachment, NameBrush or HasSubscription all funnel into UpdateBrush.
 * UpdateBrush stops the timer, then either restarts the shimmer or falls back to the plain brush,
 * or white when there is none.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Views.Components
{
    public partial class PlayerIdentity : UserControl
    {
        /// <summary>
        /// One static clock keeps every instance's shimmer in the same phase.
        /// </summary>
        static readonly Stopwatch ShimmerClock = Stopwatch.StartNew();
        public static readonly StyledProperty<IBrush> AnimatedNameBrushProperty = AvaloniaProperty.Register<PlayerIdentity, IBrush>(
            nameof(AnimatedNameBrush), Brushes.White);
        public IBrush AnimatedNameBrush { get => GetValue(AnimatedNameBrushProperty); private set => SetValue(AnimatedNameBrushProperty, value); }
        public static readonly StyledProperty<PlayerIdentityPresentation?> PresentationProperty = AvaloniaProperty.Register<PlayerIdentity, PlayerIdentityPresentation?>(nameof(Presentation));
        public PlayerIdentityPresentation? Presentation { get => GetValue(PresentationProperty); set => SetValue(PresentationProperty, value); }
        /// <summary>
        /// 33 ms gives roughly 30 ticks per second.
        /// </summary>
        readonly DispatcherTimer _shimmer = new() { Interval = TimeSpan.FromMilliseconds(33) };
        PlayerIdentityPresentation? _listening;
        bool _attached;

        public PlayerIdentity()
        {
            InitializeComponent();
            _shimmer.Tick += (_, _) => AnimateName();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == PresentationProperty)
                Listen();
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _attached = true;
            Listen();
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            _attached = false;
            Listen();
            _shimmer.Stop();
            base.OnDetachedFromVisualTree(e);
        }

        void Listen()
        {
            // Unsubscribing first means a switch of presentation or a reattach never leaves a
            // duplicate handler.
            if (_listening is not null)
                _listening.PropertyChanged -= AppearanceChanged;
            _listening = _attached ? Presentation : null;
            if (_listening is not null)
                _listening.PropertyChanged += AppearanceChanged;
            UpdateBrush();
        }

        void AppearanceChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(PlayerIdentityPresentation.NameBrush) or nameof(PlayerIdentityPresentation.HasSubscription))
                UpdateBrush();
        }

        void UpdateBrush()
        {
            _shimmer.Stop();
            // The stops are copied into a new brush because AnimateName mutates its start and end
            // points, which leaves the presentation's own brush untouched.
            if (_listening?.HasSubscription is true && _listening.NameBrush is LinearGradientBrush source)
            {
                var animated = new LinearGradientBrush
                {
                    SpreadMethod = GradientSpreadMethod.Repeat
                };
                foreach (var stop in source.GradientStops)
                    animated.GradientStops.Add(new GradientStop(stop.Color, stop.Offset));
                AnimatedNameBrush = animated;
                AnimateName();
                _shimmer.Start();
                return;
            }
            // This reads Presentation rather than _listening, so a detached control still shows
            // the plain brush.
            AnimatedNameBrush = Presentation?.NameBrush ?? Brushes.White;
        }

        void AnimateName()
        {
            // Frames are skipped while detached, invisible or in a minimized window, although the
            // timer keeps ticking.
            if (_attached && IsEffectivelyVisible && TopLevel.GetTopLevel(this) is not Window { WindowState: WindowState.Minimized } &&
                AnimatedNameBrush is LinearGradientBrush brush)
            {
                // Progress runs from 0 to 1 every 8 s, so the offset moves from 0 to -2. The
                // gradient spans 2 widths with Repeat, so the wrap back to 0 lines up seamlessly.
                // At 4 s the offset is -1. The Y values 0.32 to 0.68 tilt the gradient slightly.
                var progress = ShimmerClock.Elapsed.TotalSeconds % 8 / 8;
                var offset = -progress * 2;
                brush.StartPoint = new RelativePoint(offset, 0.32, RelativeUnit.Relative);
                brush.EndPoint = new RelativePoint(offset + 2, 0.68, RelativeUnit.Relative);
            }
        }
    }
}
