using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System.Globalization;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// Убирает лишние слова после «telrivan» в заголовке профиля. Конвертер выполняется на чтении и
/// точно не меняет данные, полученные от сервера, или пользовательский ник.
/// </summary>
public sealed class ProfileHeadlineConverter : MarkupExtension, IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any text starting with telrivan, in any case, becomes exactly "telrivan", so "Telrivan
        // Survival" gives "telrivan". Null gives an empty string.
        var text = value?.ToString()?.Trim() ?? string.Empty;
        return text.StartsWith("telrivan", StringComparison.OrdinalIgnoreCase)
            ? "telrivan"
            : text;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Returning itself lets the converter be used directly as a markup extension.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
