/*
 * Holds two one-way XAML converters over any bound IEnumerable: one tells whether it has an
 * element, and the other yields its first element. Each is a markup extension that returns itself,
 * so it can be written inline in a binding.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace Gml.Launcher.Core.Converters;

/// <summary>True when the bound list holds at least one element.</summary>
public sealed class HasElementsConverter : MarkupExtension, IValueConverter
{
    /// <summary>
    /// Any value that isn't enumerable, null included, gives false.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IEnumerable items && items.Cast<object>().Any();

    /// <summary>
    /// Converting back throws, so these converters suit only one-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}

/// <summary>The first element of the bound list, or null when it is empty.</summary>
public sealed class FirstElementConverter : MarkupExtension, IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as IEnumerable)?.Cast<object>().FirstOrDefault();

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
