/*
 * Classifies device type codes as fresh boxes or as lock controllers by a linear match against
 * fixed lists, with int, enum and InfoModel overloads all funnelling into one check.
 */
using Mint.Hardware.Devices.Entities;

namespace Mint.Hardware.Locks;

public static class DeviceTypeHelper
{
    public static bool IsFreshBox(int deviceType)
        => IsValidType(deviceType, new[] { DeviceType.FreshBox, DeviceType.FreshBoxSorokin});

    public static bool IsFreshBox(DeviceType deviceType)
        => IsFreshBox((int) deviceType);
    
    public static bool IsFreshBox(this InfoModel infoModel)
        => IsFreshBox(infoModel.Type);

    /// <summary>
    /// Fresh-box types count as locks too, while the vending code the factory accepts is not in
    /// this list.
    /// </summary>
    public static bool IsLock(int deviceType)
        => IsValidType(deviceType, new[] { DeviceType.MintBox, DeviceType.MintBoxv2,
            DeviceType.FreshBox, DeviceType.MintBox3, DeviceType.FreshBoxSorokin});
    
    public static bool IsLock(DeviceType deviceType)
        => IsLock((int) deviceType);

    public static bool IsLock(this InfoModel infoModel)
        => IsLock(infoModel.Type);

    private static bool IsValidType(int type, DeviceType[] types)
    {
        foreach (DeviceType it in types)
            if ((int) it == type)
                return true;
        return false;
    }
}
