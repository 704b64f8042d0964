/*
 * Reads and writes a board's slave id in register 1000 through the base Modbus calls.
 * SetNewSlaveId drops Write's result, and TryReadSlaveId is true only when the board answers and
 * the register holds the id it was addressed by.
 */
using Microsoft.Extensions.Logging;
using Mint.Hardware.Modbus.Communications;

namespace Mint.Hardware.Modbus.Helpers;

public class SlaveIdManagerCommunicator : BasicModbusCoreCommunicator
{
    private const ushort SlaveIdRegisterAddress = 1000;

    public SlaveIdManagerCommunicator(string portName, int baudRate, ILogger logger, int readTimeOut, int writeTimeOut)
        : base(portName, baudRate, readTimeOut, writeTimeOut)
    {
        Logger = logger;
    }

    public void SetNewSlaveId(byte slaveId, int newSlaveId) => Write(slaveId, SlaveIdRegisterAddress, (ushort)newSlaveId);

    public bool TryReadSlaveId(byte slaveId) => Read(slaveId, SlaveIdRegisterAddress, 1) is { } registers && registers[0] == slaveId;
}
