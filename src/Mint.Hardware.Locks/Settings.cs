/*
 * Global communicator settings: the logger is forwarded to the Modbus helper's static logger, and
 * both timeouts default to 300 ms.
 */
using Microsoft.Extensions.Logging;

namespace Mint.Hardware.Locks;

public sealed class Settings
{
    private int _readTimeOutMilliseconds = 300;
    private int _writeTimeOutMilliseconds = 300;

    public ILogger Logger
    {
        get => Modbus.ModbusDeviceHelper.Logger;
        set => Modbus.ModbusDeviceHelper.Logger = value;
    }

    public int ReadTimeOutMilliseconds
    {
        get => _readTimeOutMilliseconds;
        set
        {
            // Values below 200 are silently ignored, so setting 150 keeps the previous value.
            if (value < 200) return;
            _readTimeOutMilliseconds = value;
        }
    }

    public int WriteTimeOutMilliseconds
    {
        get => _writeTimeOutMilliseconds;
        set
        {
            if (value < 200) return;
            _writeTimeOutMilliseconds = value;
        }
    }
}
