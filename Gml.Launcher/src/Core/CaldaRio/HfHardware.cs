/*
 * Defines GPU categories and a probe whose ReadAsync asynchronously yields an HfHardware value.
 */
using System.Threading.Tasks;

namespace Gml.Launcher.Core.CaldaRio;

public enum HfGpuClass
{
    Unknown,
    Ignored,
    Integrated,
    DiscreteNvidiaAmd,
    DiscreteOther,
    AppleHigh,
    AppleBase,
}

public interface IHardwareProbe
{
    Task<HfHardware> ReadAsync();
}
