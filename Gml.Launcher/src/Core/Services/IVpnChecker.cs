/*
 * Contract for checking whether a VPN tunnel is in use.
 */
namespace Gml.Launcher.Core.Services;

public interface IVpnChecker
{
    bool IsUseVpnTunnel();
}
