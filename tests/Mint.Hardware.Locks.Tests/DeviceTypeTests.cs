/*
 * Checks DeviceTypeHelper's fresh-box and lock classification for enum values, InfoModel and raw
 * ints, and checks that an unlisted type code is refused.
 */
using Mint.Hardware.Devices.Entities;

namespace Mint.Hardware.Locks.Tests;

public class DeviceTypeTests
{
    [Fact]
    public void ClassifiesFreshBoxesAndLockBoards()
    {
        Assert.True(DeviceTypeHelper.IsFreshBox(DeviceType.FreshBoxSorokin));
        Assert.False(DeviceTypeHelper.IsFreshBox(new InfoModel { Type = 101 }));
        Assert.True(DeviceTypeHelper.IsLock(new InfoModel { Type = 11 }));
        Assert.True(DeviceTypeHelper.IsLock(DeviceType.MintBox3));
        Assert.False(DeviceTypeHelper.IsLock(0xDEAD));
    }

    [Fact]
    public void RefusesAnUnknownDeviceType()
        => Assert.Throws<Exception>(() => Communicator.GetLocksCommunicator("/dev/null", 1, 3));
}
