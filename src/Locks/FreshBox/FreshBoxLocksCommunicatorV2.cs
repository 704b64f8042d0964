/*
 * Keeps the fresh board's box layout but moves the lock register to 1005 and has four boxes.
 */
namespace Mint.Hardware.Locks.FreshBox;

internal class FreshBoxLocksCommunicatorV2 : FreshBoxLocksCommunicator
{
    public FreshBoxLocksCommunicatorV2(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, slaveId)
    { }

    protected override ushort OpenLockRegisterAddress => 1005;
    protected override ushort FreshBoxesCount => 4;
}
