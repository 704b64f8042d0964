// Stand-in for a Mint controller board (a device that can't be had here): a Modbus RTU slave
// served on a pseudo-terminal, with the register maps of the lock, fresh and vending boards.
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Mint.Hardware.Modbus;

namespace Stubs;

public class LockBoard
{
    public const int VendingBox = 0xDEAD;
    private const ushort SlaveIdRegisterAddress = 1000;
    private const ushort FreshBoxStartRegisterAddress = 1100;
    private const ushort VendingLocksCountRegisterAddress = 0x3F3;
    private const ushort VendingFirstLockRegisterAddress = 0x41B;
    private const ushort NotWorking = 0xFFFF;

    private readonly ushort[] _registers = new ushort[65536];
    private readonly int _deviceType;
    private readonly ushort _locksRegisterAddress;
    private readonly FileStream _master;

    public string PortName { get; }

    public LockBoard(int deviceType, byte slaveId, string? linkPath = null)
    {
        var name = new byte[64];
        // The slave end stays open here, so that the port outlives each client's close
        if (openpty(out var master, out _, name, 0, 0) != 0)
            throw new IOException("openpty failed");

        _master = new(new SafeFileHandle(master, true), FileAccess.ReadWrite, 0);
        PortName = Encoding.ASCII.GetString(name).TrimEnd('\0');
        if (linkPath != null)
        {
            File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, PortName);
        }

        _deviceType = deviceType;
        _locksRegisterAddress = (ushort)(deviceType is 1 or 11 ? 1002 : 1005);
        _registers[SlaveIdRegisterAddress] = slaveId;
        if (deviceType == VendingBox)
        {
            _registers[VendingLocksCountRegisterAddress] = 16;
            for (var i = 0; i < 64; i++)
                _registers[VendingFirstLockRegisterAddress + i] = i < 16 ? (ushort)1 : NotWorking;
        }
        else
        {
            _registers[_locksRegisterAddress] = 0xFFFF;
        }

        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Close(int lockNumber)
    {
        lock (_registers)
        {
            if (_deviceType == VendingBox)
                Store((ushort)(VendingFirstLockRegisterAddress + lockNumber - 1), 0);
            else
                _registers[_locksRegisterAddress] |= (ushort)(1 << (lockNumber - 1));
        }
    }

    public void SetTemperature(int boxNumber, float temperature)
    {
        lock (_registers)
            _registers[FreshBoxStartRegisterAddress + (boxNumber - 1) * 10] = (ushort)(short)Math.Round(temperature * 10);
    }

    private void Serve()
    {
        List<byte> received = new();
        var chunk = new byte[256];
        while (true)
        {
            received.AddRange(chunk.Take(_master.Read(chunk)));
            // Both requests, 0x03 and 0x06, are 8 bytes long
            while (received.Count >= 8)
            {
                var request = received.Take(8).ToArray();
                // Frames are found by sliding one byte at a time until the CRC checks, not by the
                // silent gap between frames that Modbus RTU uses.
                if (ModbusDeviceHelper.Crc(request) != 0)
                {
                    received.RemoveAt(0);
                    continue;
                }

                received.RemoveRange(0, 8);
                if (Answer(request) is { } answer)
                    _master.Write(answer);
            }
        }
    }

    private byte[]? Answer(byte[] request)
    {
        lock (_registers)
        {
            if (request[0] != _registers[SlaveIdRegisterAddress])
                return null;

            var address = (ushort)(request[2] << 8 | request[3]);
            var value = (ushort)(request[4] << 8 | request[5]);
            if (request[1] == 0x06)
            {
                Store(address, value);
                return request;
            }
            if (request[1] != 0x03)
                return ModbusDeviceHelper.AppendCrc(request[0], (byte)(request[1] | 0x80), 1);
            if (value is 0 or > 125)
                return ModbusDeviceHelper.AppendCrc(request[0], 0x83, 3);

            List<byte> answer = new() { request[0], 0x03, (byte)(value * 2) };
            // A read past register 65535 gives fewer bytes than its count byte says; Modbus
            // answers that with exception 2.
            foreach (var register in _registers.Skip(address).Take(value))
                answer.AddRange(new[] { (byte)(register >> 8), (byte)register });
            return ModbusDeviceHelper.AppendCrc(answer.ToArray());
        }
    }

    private void Store(ushort address, ushort value)
    {
        if (_deviceType == VendingBox && address >= VendingFirstLockRegisterAddress && address < VendingFirstLockRegisterAddress + 64)
        {
            // Writing 1 opens a lock (it reads 0), writing 0 closes it (it reads 1); a lock that doesn't work stays so
            if (_registers[address] != NotWorking)
                _registers[address] = (ushort)(value == 1 ? 0 : 1);
        }
        else if (_deviceType != VendingBox && address == _locksRegisterAddress)
        {
            // Opens the locks whose bits are set; the top four bits carry a delay when the low twelve name a lock
            _registers[address] &= (ushort)~((value & 0x0FFF) != 0 ? value & 0x0FFF : value);
        }
        else
        {
            _registers[address] = value;
        }
    }

    [DllImport("libc")]
    private static extern int openpty(out int master, out int slave, byte[] name, nint termios, nint windowSize);
}
