/*
 * Vending-box layout: lock registers begin at 0x41B, at most 64 are read at once, and the lock
 * count sits at 0x3F3.
 */
namespace Mint.Hardware.Locks.VendingBox;

public class VendingLocksCommunicator : BaseVendingLocksCommunicator
{
    public VendingLocksCommunicator(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, slaveId)
    { }

    protected override ushort FirstLockRegisterAddress => 0x41B;
    protected override ushort MaxLocksCount => 64;
    protected override ushort LocksCountRegisterAddresses => 0x3F3;
}
