/*
 * Templated Avalonia control holding a styled ProfileInfoItems sequence for its template to show.
 * The default is one empty list made once in the static registration, so every instance that never
 * sets the property shares it.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Primitives;
using Gml.Launcher.Models;

namespace Gml.Launcher.Views.Components;

public class ProfileInfoComponent : TemplatedControl
{
    public static readonly StyledProperty<IEnumerable<ProfileInfoItem>> ProfileInfoItemsProperty =
        AvaloniaProperty.Register<ProfileInfoComponent, IEnumerable<ProfileInfoItem>>(
            nameof(ProfileInfoItems),
            new List<ProfileInfoItem>()
        );

    public IEnumerable<ProfileInfoItem> ProfileInfoItems
    {
        get => GetValue(ProfileInfoItemsProperty);
        set => SetValue(ProfileInfoItemsProperty, value);
    }
}
