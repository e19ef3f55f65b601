/*
 * Builds a scrollable settings panel whose checkboxes and combo boxes edit the shared settings
 * held by EnvironmentController.Current. Each control helper registers a refresh callback that
 * reads the control's value from the current settings. It also wires a change handler that builds
 * a modified copy through the setter lambda and passes it to SetAsync. Refresh runs every callback
 * with _sync raised, so values pushed into controls are not sent back to the controller. The panel
 * listens to the controller's Changed event only while it is attached to the visual tree.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Gml.Launcher.Core.Scene;
namespace Gml.Launcher.Views.Components;
public sealed class EnvironmentSettingsPanel : UserControl
{
    /// <summary>
    /// One callback per control, in creation order; each one copies its field from a settings value
    /// into its control.
    /// </summary>
    private readonly List<Action<EnvironmentSettings>> _refresh = new();
    /// <summary>
    /// Raised only during Refresh; both change handlers check it so programmatic IsChecked or
    /// SelectedIndex updates are not treated as user edits.
    /// </summary>
    private bool _sync;
    public EnvironmentSettingsPanel()
    {
        var panel = new StackPanel { Spacing = 18, Margin = new Avalonia.Thickness(6), MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left }; Heading(panel, "OBVOTIA GLASS", "Графика и атмосфера");
        // The getter and setter cast between combo index and enum value, so each label's position
        // must match the enum's integer value.
        Choice(panel, "Качество стекла", new[] { "Auto", "Low · без размытия", "Medium", "High", "Ultra" }, s => (int)s.Quality, (s, v) => s with { Quality = (SceneQuality)v });
        Toggle(panel, "Размытие стекла и оптические блики", s => s.GlassEffects, (s, v) => s with { GlassEffects = v });
        Choice(panel, "Освещение", new[] { "Исходный фон", "Рассвет", "День", "Закат", "Ночь" }, s => (int)s.Time, (s, v) => s with { Time = (SceneTime)v });
        Choice(panel, "Погода", new[] { "Ясно", "Облачно", "Пасмурно", "Дождь", "Ливень", "Гроза", "Туман", "Снег" }, s => (int)s.Weather, (s, v) => s with { Weather = (SceneWeather)v });
        Choice(panel, "Источник погоды", new[] { "Вручную", "Демонстрация", "Погода города" }, s => (int)s.WeatherMode, (s, v) => s with { WeatherMode = (WeatherMode)v });
        // The selected city is stored as its index in WeatherService.Cities, whose names fill the
        // list in the same order.
        Choice(panel, "Город", Array.ConvertAll(WeatherService.Cities, c => c.Name), s => s.City, (s, v) => s with { City = v });
        Toggle(panel, "Разрешаю запрос погоды города у погодного сервиса", s => s.WeatherConsent, (s, v) => s with { WeatherConsent = v });
        Toggle(panel, "Движение самолётов, облаков и персонажа", s => s.Enabled, (s, v) => s with { Enabled = v });
        Toggle(panel, "Снег и частицы в воздухе", s => s.Particles, (s, v) => s with { Particles = v });
        Toggle(panel, "Уменьшить движение · неподвижный фон", s => s.ReducedMotion, (s, v) => s with { ReducedMotion = v });
        Toggle(panel, "Экономия энергии · 15 FPS", s => s.PowerSaving, (s, v) => s with { PowerSaving = v });
        // Any Fps maps to a bucket: 24 shows index 1 (30 FPS), anything above 30 shows index 2,
        // and picking index 1 writes exactly 30.
        Choice(panel, "Плавность", new[] { "15 FPS", "30 FPS", "60 FPS" }, s => s.Fps <= 15 ? 0 : s.Fps <= 30 ? 1 : 2, (s, v) => s with { Fps = new[] { 15, 30, 60 }[v] });
        Note(panel, "Снег падает в нескольких слоях, облака плывут, самолёты пролетают над горами. Персонаж слегка покачивается на снежном уступе. Можно отключить снег или уменьшить движение. При сворачивании анимация приостанавливается.");
        var status = new TextBlock { FontSize = 11, Foreground = Brushes.LightGray, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Status") { Source = EnvironmentController.Current });
        panel.Children.Add(status);
        Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Fills the controls once at construction, before any Changed subscription exists.
        Refresh();
    }
    /// <summary>
    /// Refreshing again on attach picks up changes made while the panel was detached and not
    /// listening.
    /// </summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e) { base.OnAttachedToVisualTree(e); EnvironmentController.Current.Changed += Refresh; Refresh(); }
    /// <summary>
    /// Unsubscribing stops the controller's event from updating this panel after it leaves the
    /// tree.
    /// </summary>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e) { EnvironmentController.Current.Changed -= Refresh; base.OnDetachedFromVisualTree(e); }
    private void Refresh() { _sync = true; foreach (var update in _refresh) update(EnvironmentController.Current.Settings); _sync = false; }
    private void Toggle(StackPanel parent, string label, Func<EnvironmentSettings, bool> get, Func<EnvironmentSettings, bool, EnvironmentSettings> set)
    {
        var box = new CheckBox { Content = label, FontSize = 12, Foreground = Brushes.White, MinHeight = 28 };
        _refresh.Add(s => box.IsChecked = get(s));
        // A null IsChecked counts as false. The setter applies to the controller's settings at the
        // moment of the click, so other fields keep their latest values.
        box.IsCheckedChanged += (_, _) => { if (!_sync) EnvironmentController.Current.SetAsync(set(EnvironmentController.Current.Settings, box.IsChecked ?? false)); };
        parent.Children.Add(box);
    }
    private void Choice(StackPanel parent, string label, string[] values, Func<EnvironmentSettings, int> get, Func<EnvironmentSettings, int, EnvironmentSettings> set)
    {
        var stack = new StackPanel { Spacing = 5 }; stack.Children.Add(new TextBlock { Text = label, Foreground = Brushes.LightGray, FontSize = 11 });
        var combo = new ComboBox { ItemsSource = values, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34 };
        // An index of -1 means no selection and is ignored rather than passed to the setter.
        _refresh.Add(s => combo.SelectedIndex = get(s)); combo.SelectionChanged += (_, _) => { if (!_sync && combo.SelectedIndex >= 0) EnvironmentController.Current.SetAsync(set(EnvironmentController.Current.Settings, combo.SelectedIndex)); };
        stack.Children.Add(combo); parent.Children.Add(stack);
    }
    /// <summary>
    /// Adds a small bold accent-coloured eyebrow line above a larger white bold title.
    /// </summary>
    private static void Heading(StackPanel parent, string eyebrow, string title) { parent.Children.Add(new TextBlock { Text = eyebrow, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#F2AD73") }); parent.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White }); }
    private static void Note(StackPanel parent, string text) => parent.Children.Add(new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11, LineHeight = 17, Foreground = Brush.Parse("#AEBAC3") });
}
