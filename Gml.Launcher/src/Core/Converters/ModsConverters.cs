using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Gml.Dto.Mods;
using Gml.Launcher.ViewModels.Pages;
using System.Globalization;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// The readable title of an optional mod (values: the mod, the mods page); the mod's name when the
/// page holds no details for it.
/// </summary>
public sealed class ModsNameConverter : MarkupExtension, IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        ModsDetails.Find(values) is { Title.Length: > 0 } info ? info.Title : (values[0] as ExternalModReadDto)?.Name;

    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}

/// <summary>The description of an optional mod (values: the mod, the mods page); empty without one.</summary>
public sealed class ModsDescriptionConverter : MarkupExtension, IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        ModsDetails.Find(values)?.Description ?? string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}

internal static class ModsDetails
{
    public static ModsDetailsInfoDto? Find(IList<object?> values) =>
        values is [ExternalModReadDto mod, ModsPageViewModel page]
            ? page.OptionalModsDetails.GetValueOrDefault(mod.Name + ".jar")
            : null;
}
