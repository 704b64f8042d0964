/*
 * Gives the base communicator the register map of the two-box fresh board: the lock register is
 * 1002, and each box owns a 10-register block starting at 1100, with temperature, desired
 * temperature and deviation at offsets 0, 4 and 5.
 */
namespace Mint.Hardware.Locks.FreshBox;

internal class FreshBoxLocksCommunicator : BaseFreshBoxLocksCommunicator
{
    public FreshBoxLocksCommunicator(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, slaveId)
    { }

    protected override ushort OpenLockRegisterAddress => 1002;
    protected override ushort FreshBoxesCount => 2;
    protected override ushort FreshBoxStartRegisterAddress => 1100;
    protected override ushort FreshBoxRegisterAddressSize => 10;
    protected override ushort FreshBoxTemperatureRegisterAddressOffset => 0;
    protected override ushort FreshBoxDesiredTemperatureRegisterAddressOffset => 4;
    protected override ushort FreshBoxDeviationRegisterAddressOffset => 5;
}
