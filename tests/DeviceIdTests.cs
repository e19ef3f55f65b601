/*
 * Checks that SystemService.GetMotherboardId returns the same prefixed id on two calls. It also
 * checks that a DeviceIdentity stored in one file keeps its id for the same board id and gives a
 * new one when the board id changes.
 */
using Gml.Launcher.Core.Helpers;
using Gml.Launcher.Core.Services;
using Xunit;

namespace Gml.Launcher.Tests;

public class DeviceIdTests
{
    [Fact]
    public void PrintedDeviceIdIsStableForThisInstallation()
    {
        var id = new SystemService().GetMotherboardId();

        Assert.StartsWith(DeviceIdentity.Prefix, id);
        Assert.Equal(id, new SystemService().GetMotherboardId());
    }

    [Fact]
    public void IdentityFollowsTheBoardIdAndKeepsTheInstallation()
    {
        // A new random folder is used on each run, so no identity file from an earlier run is
        // reused.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "identity.json");
        var board = "4C4C4544-0037-4B10-8054-B4C04F4E4A32";
        var first = new DeviceIdentity(path, () => ("linux-product-uuid", board)).Id;

        Assert.Equal(first, new DeviceIdentity(path, () => ("linux-product-uuid", board)).Id);
        Assert.NotEqual(first, new DeviceIdentity(path, () => ("linux-product-uuid", "5C4C4544-0037-4B10-8054-B4C04F4E4A32")).Id);
        Assert.Null(DeviceIdentity.NormalizeSystemId("00000000-0000-0000-0000-000000000000"));
    }
}
