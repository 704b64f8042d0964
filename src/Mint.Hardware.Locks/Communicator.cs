/*
 * Builds the lock communicator for a device type code, every variant at 115200 baud, and holds the
 * shared Settings whose timeouts and logger those communicators copy when constructed.
 */
using Mint.Hardware.Devices.Entities;
using Mint.Hardware.Locks.FreshBox;
using Mint.Hardware.Locks.Implementations;
using Mint.Hardware.Locks.VendingBox;
using Mint.Hardware.Modbus.SerialBus;

namespace Mint.Hardware.Locks;

public static class Communicator
{
    public static ILocksCommunicator GetLocksCommunicator(string portName, int slaveId, int deviceType)
    {
        switch(deviceType)
        {
            case (int) DeviceType.MintBox:
                return new LocksCommunicator(portName, 115200, slaveId);
            case (int) DeviceType.MintBoxv2:
                return new LocksCommunicatorV2(portName, 115200, slaveId);
            case (int) DeviceType.FreshBox:
                return new FreshBoxLocksCommunicator(portName, 115200, slaveId);
            case (int) DeviceType.MintBox3:
                // MintBox3 reuses the V2 layout with its register at 1005.
                return new LocksCommunicatorV2(portName, 115200, slaveId);
            case (int) DeviceType.FreshBoxSorokin:
                return new FreshBoxLocksCommunicatorV2(portName, 115200, slaveId);
            // Only this numeric code yields the per-lock-register vending communicator.
            case 0xDEAD:
                SerialStreamFactory streamsFactory = new(portName);
                return new VendingLocksCommunicator(portName, 115200, slaveId);
            default:
                // Unknown codes throw; the status listener's poll catches this and writes it to
                // the console.
                throw new Exception("Unsupported firmware version");
        }
    }

    public static ILocksCommunicator GetLocksCommunicator(string portName, int slaveId, DeviceType deviceType)
        => GetLocksCommunicator(portName, slaveId, (int) deviceType);

    public static Settings Settings { get; } = new();
}
