/*
 * Opens a named serial port with 8 data bits, no parity and one stop bit at the given baud rate
 * and timeouts; the caller owns the open port and must dispose it.
 */
using System.IO.Ports;

namespace Mint.Hardware.Modbus.SerialBus;

public class SerialStreamFactory
{
    private readonly string _portName;

    public SerialStreamFactory(string portName) => _portName = portName;

    public SerialPort Open(int baudRate, int readTimeOutMilliseconds, int writeTimeOutMilliseconds)
    {
        SerialPort port = new(_portName, baudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = readTimeOutMilliseconds,
            WriteTimeout = writeTimeOutMilliseconds
        };
        port.Open();
        return port;
    }
}
