using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Mint.Hardware.Modbus;

public static class ModbusDeviceHelper
{
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    // CRC-16/MODBUS; over a frame that ends with its own CRC (low byte first) it gives 0
    public static ushort Crc(IEnumerable<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            // Shifts right with 0xA001, the reflected polynomial.
            for (var i = 0; i < 8; i++)
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
        }
        return crc;
    }

    public static byte[] AppendCrc(params byte[] frame)
    {
        var crc = Crc(frame);
        // Low byte first, as Modbus RTU sends it: a CRC of 0x1234 is appended as 0x34, 0x12.
        return [..frame, (byte)crc, (byte)(crc >> 8)];
    }
}
