/*
 * Draws a translucent pill-shaped highlight on the composition thread and slides it to whatever
 * rectangle MoveTo is given. The first MoveTo call that finds a compositor creates the custom
 * visual and its handler. Each call keeps the visual sized to the control's bounds and posts a
 * Selection message. The handler eases X and Width from the currently drawn rectangle to the
 * target over 290 ms, requesting frames until that time has passed. Each render publishes the
 * drawn offset and width for other threads to read. Detaching discards the visual, so the next
 * MoveTo builds a fresh one.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering.Composition;

namespace Gml.Launcher.Views.Components
{
    public sealed class NavigationIndicator : Control
    {
        CompositionCustomVisual? _visual;
        CapsuleRenderer? _renderer;
        Rect? _target;

        /// <summary>
        /// Reads NaN until a renderer exists.
        /// </summary>
        internal double RenderedOffset => _renderer?.RenderedOffset ?? double.NaN;
        internal double RenderedWidth => _renderer?.RenderedWidth ?? double.NaN;

        /// <summary>
        /// Before attachment there is no compositor, so this returns early without recording
        /// _target, and the next call tries again.
        /// </summary>
        internal void MoveTo(Rect target)
        {
            var changed = false;
            if (_visual is null)
            {
                var compositor = ElementComposition.GetElementVisual(this)?.Compositor;
                if (compositor is null)
                    return;
                _renderer = new CapsuleRenderer();
                _visual = compositor.CreateCustomVisual(_renderer);
                _visual.Visible = true;
                ElementComposition.SetElementChildVisual(this, _visual);
                changed = true;
            }

            var size = new Vector(Bounds.Width, Bounds.Height);
            if (_visual.Size != size)
            {
                _visual.Size = size;
                changed = true;
            }
            // A repeated target is skipped only when nothing was created or resized; after a
            // resize the same target is sent again.
            if (_target == target && !changed)
                return;
            // Instant is set after creation or a resize, or when motion is off, so the capsule
            // snaps instead of gliding from a stale rectangle.
            _visual.SendHandlerMessage(new Selection(target, changed || !LauncherMotion.Enabled));
            _target = target;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            ElementComposition.SetElementChildVisual(this, null);
            _visual = null;
            _renderer = null;
            _target = null;
            base.OnDetachedFromVisualTree(e);
        }

        sealed record Selection(Rect Target, bool Instant);

        sealed class CapsuleRenderer : CompositionCustomVisualHandler
        {
            static readonly IImmutableBrush Fill = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#19FFFFFF"));
            static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(290);
            Rect _from;
            Rect _to;
            TimeSpan _started;
            bool _moving;
            double _renderedOffset;
            double _renderedWidth;

            public double RenderedOffset => Volatile.Read(ref _renderedOffset);
            public double RenderedWidth => Volatile.Read(ref _renderedWidth);
            /// <summary>
            /// Cubic ease-out on X and Width only; Y and Height come straight from the target. At
            /// half the duration, x = 0.5 and eased = 1 - 0.125 = 0.875, so a move from X 0 to 100
            /// is drawn at 87.5.
            /// </summary>
            Rect Current
            {
                get
                {
                    if (!_moving)
                        return _to;
                    var progress = Math.Clamp((CompositionNow - _started) / Duration, 0, 1);
                    var x = 1 - progress;
                    var eased = 1 - x * x * x;
                    return new Rect(_from.X + (_to.X - _from.X) * eased,
                        _to.Y,
                        _from.Width + (_to.Width - _from.Width) * eased,
                        _to.Height);
                }
            }

            public override void OnMessage(object message)
            {
                if (message is not Selection selection)
                    return;
                // Starting from Current makes a retarget mid-flight continue from where the
                // capsule is drawn. If from equals to, _moving stays false and no frame loop
                // starts.
                _from = selection.Instant ? selection.Target : Current;
                _to = selection.Target;
                _started = CompositionNow;
                _moving = _from != _to;
                Invalidate();
                if (_moving)
                    RegisterForNextAnimationFrameUpdate();
            }

            public override void OnAnimationFrameUpdate()
            {
                // Once 290 ms have elapsed the loop stops, and Current returns _to exactly.
                _moving = CompositionNow - _started < Duration;
                Invalidate();
                if (_moving)
                    RegisterForNextAnimationFrameUpdate();
            }

            public override void OnRender(ImmediateDrawingContext context)
            {
                var rect = Current;
                // OnRender runs on the compositor thread while the properties above are read
                // elsewhere, hence the volatile access.
                Volatile.Write(ref _renderedOffset, rect.X);
                Volatile.Write(ref _renderedWidth, rect.Width);
                // Rectangles under 2 px are skipped. The fill is inset 1 px, and a radius of half
                // the height gives fully rounded ends.
                if (rect.Width < 2 || rect.Height < 2)
                    return;
                context.DrawRectangle(Fill, null, rect.Deflate(new Thickness(1)), rect.Height / 2, rect.Height / 2);
            }
        }
    }
}

namespace Gml.Launcher.Views.Components
{
    /// <summary>Whether the launcher animates: off while the scene settings ask for reduced motion.</summary>
    internal static class LauncherMotion
    {
        public static bool Enabled => !Gml.Launcher.Core.Scene.EnvironmentController.Current.Settings.ReducedMotion;
    }
}
