/*
 * Defines screen sections and a screen model whose Start returns an IDisposable.
 */
using System;

namespace Gml.Launcher.ViewModels.CaldaRio;

public enum HfSection
{
    None,
    Play,
    News,
    Settings,
    Profile,
}

public interface IHfScreenModel
{
    IDisposable Start();
}
