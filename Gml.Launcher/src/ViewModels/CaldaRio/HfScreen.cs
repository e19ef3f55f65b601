/*
 * Defines a screen model whose Start returns an IDisposable (the sections are in HfNav.cs).
 */
using System;

namespace Gml.Launcher.ViewModels.CaldaRio;

public interface IHfScreenModel
{
    IDisposable Start();
}
