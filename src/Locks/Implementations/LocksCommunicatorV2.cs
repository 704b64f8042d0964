/*
 * Lock controller variant whose bitmask register is at address 1005; the factory also uses it for
 * MintBox3.
 */
namespace Mint.Hardware.Locks.Implementations;

internal class LocksCommunicatorV2 : BaseLocksCommunicator
{
    public LocksCommunicatorV2(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, slaveId)
    { }

    protected override ushort OpenLockRegisterAddress => 1005;
}
