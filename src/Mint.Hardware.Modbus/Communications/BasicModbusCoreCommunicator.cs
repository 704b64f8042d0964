/*
 * Runs Modbus RTU transactions over a serial port: Read sends function 3 and unpacks the reply
 * into registers, Write sends function 6, and both go through Transact. Transact adds a CRC to the
 * request, opens the port for that one exchange, reads a reply of known length and checks it.
 * Failures inside the exchange, and bad or exception replies, are logged as warnings and come back
 * as null, or as false from Write. A static lock per port name stops transactions on one port from
 * overlapping.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Mint.Hardware.Modbus.SerialBus;

namespace Mint.Hardware.Modbus.Communications;

public class BasicModbusCoreCommunicator
{
    private const byte ReadHoldingRegisters = 0x03;
    private const byte WriteSingleRegister = 0x06;

    // One transaction at a time per port, across all instances and threads
    private static readonly ConcurrentDictionary<string, object> PortLocks = new();

    public string PortName { get; }
    public int BaudRate { get; }
    public int ReadTimeOutMilliseconds { get; }
    public int WriteTimeOutMilliseconds { get; }
    public ILogger? Logger { get; set; }

    public BasicModbusCoreCommunicator(string portName, int baudRate, int readTimeOutMilliseconds, int writeTimeOutMilliseconds)
    {
        PortName = portName;
        BaudRate = baudRate;
        ReadTimeOutMilliseconds = readTimeOutMilliseconds;
        WriteTimeOutMilliseconds = writeTimeOutMilliseconds;
    }

    public ushort[]? Read(byte slaveId, ushort address, ushort count)
    {
        // A reply holds slave, function, byte count, two bytes per register and the CRC, so 3
        // registers take 5 + 6 = 11 bytes; register i is built high byte first from bytes 3+2i and
        // 4+2i.
        var answer = Transact(slaveId, ReadHoldingRegisters, address, count, 5 + count * 2);
        if (answer == null)
            return null;

        var registers = new ushort[count];
        for (var i = 0; i < count; i++)
            registers[i] = (ushort)(answer[3 + i * 2] << 8 | answer[4 + i * 2]);

        return registers;
    }

    public bool Write(byte slaveId, ushort address, ushort value)
        => Transact(slaveId, WriteSingleRegister, address, value, 8) != null;

    private byte[]? Transact(byte slaveId, byte function, ushort address, ushort value, int answerLength)
    {
        // For a read the last field carries the register count; for a write it carries the value.
        var request = ModbusDeviceHelper.AppendCrc(slaveId, function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value);
        var answer = new byte[answerLength];
        try
        {
            lock (PortLocks.GetOrAdd(PortName, _ => new()))
            {
                using var port = new SerialStreamFactory(PortName).Open(BaudRate, ReadTimeOutMilliseconds, WriteTimeOutMilliseconds);
                // Drops bytes left over from earlier traffic so they aren't taken for this reply.
                port.DiscardInBuffer();
                port.Write(request, 0, request.Length);
                for (var received = 0; received < answerLength;)
                {
                    received += port.Read(answer, received, answerLength - received);
                    // An exception answer: slave id, function | 0x80, exception code, CRC
                    if (received >= 2 && answer[1] == (function | 0x80))
                        answerLength = 5;
                }
            }
        }
        catch (Exception exception)
        {
            Logger?.LogWarning(exception, "No answer from slave {SlaveId} on {PortName}", slaveId, PortName);
            return null;
        }

        // Shortens the buffer when an exception reply set the length to 5.
        answer = answer[..answerLength];
        if (ModbusDeviceHelper.Crc(answer) != 0 || answer[0] != slaveId)
            Logger?.LogWarning("Wrong answer from slave {SlaveId} on {PortName}", slaveId, PortName);
        else if (answer[1] != function)
            Logger?.LogWarning("Slave {SlaveId} on {PortName} answered exception {Code}", slaveId, PortName, answer[2]);
        else
            return answer;

        return null;
    }
}
