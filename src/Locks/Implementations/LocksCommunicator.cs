/*
 * Lock controller variant whose sixteen-lock bitmask register is at address 1002.
 */
namespace Mint.Hardware.Locks.Implementations;

internal class LocksCommunicator : BaseLocksCommunicator
{
    public LocksCommunicator(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, slaveId)
    { }
    
    protected override ushort OpenLockRegisterAddress => 1002;
}
