/*
 * Drives a lock controller whose sixteen locks are read and opened through one Modbus register,
 * one bit per lock. Subclasses only choose that register's address, and slave-id work is handed to
 * a separate communicator built per call.
 */
using Mint.Hardware.Modbus.Communications;
using Mint.Hardware.Modbus.Helpers;

namespace Mint.Hardware.Locks.Implementations;

internal abstract class BaseLocksCommunicator : BasicModbusCoreCommunicator, ILocksCommunicator
{
    public byte SlaveId { get; set; }

    protected abstract ushort OpenLockRegisterAddress { get; }
    
    protected BaseLocksCommunicator(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, Communicator.Settings.ReadTimeOutMilliseconds, Communicator.Settings.WriteTimeOutMilliseconds)
    {
        Logger = Communicator.Settings.Logger;
        SlaveId = (byte)slaveId;
    }

    public List<int>? GetOpenedLocks()
    {
        var status = GetLocksStatuses();
        if (status == null)
            return null;
        
        List<int> locks = new();
        for (int i = 0; i < 16; i++)
        {
            if (status[i])
                locks.Add(i + 1);
        }

        return locks;
    }

    public List<int>? GetClosedLocks()
    {
        var status = GetLocksStatuses();
        if(status == null)
            return null;
        
        List<int> locks = new();
        for (int i = 0; i < 16; i++)
        {
            if (!status[i])
                locks.Add(i + 1);
        }

        return locks;
    }

    public List<bool>? GetLocksStatuses()
    {
        var registers = Read(SlaveId, OpenLockRegisterAddress, 1);
        if (registers == null)
            return null;
        
        List<bool> status = new();
        var bitMask = 1;
        // Bit j maps to lock j + 1 and a cleared bit is reported as true, meaning opened; 0xFFFE
        // yields true only for lock 1.
        for (byte j = 0; j < 16; j++)
        {
            status.Add((registers[0] & bitMask) == 0);
            bitMask = bitMask << 1;
        }

        return status;
    }

    public bool OpenLock(int lockNumber, int delay)
    {
        // The delay is clamped to 0..15 and shifted into the top four bits, so lock 3 with delay 5
        // writes (5 << 12) + 4 = 20484.
        delay = Math.Max(0, Math.Min(delay, 15));
        delay = delay << 12;
        
        return Write(SlaveId, OpenLockRegisterAddress, (ushort)(delay + LockNumberToBitMask(lockNumber)));
    }
    
    public bool OpenLock(int lockNumber) => Write(SlaveId, OpenLockRegisterAddress, LockNumberToBitMask(lockNumber));

    private ushort LockNumberToBitMask(int lockNumber) => (ushort)( 1 << (lockNumber - 1));

    public bool IsLockOpened(int lockNumber)
    {
        var status = GetLocksStatuses();
        // A failed read reports the lock as not opened; a number outside 1..16 throws from the
        // list indexer.
        return status != null && status[lockNumber - 1];
    }
    
    /// <summary>
    /// Built anew for each slave-id call at a fixed 115200 baud, regardless of this instance's baud
    /// rate.
    /// </summary>
    private SlaveIdManagerCommunicator GetSlaveIdManagerCommunicator()
        => new(PortName, 115200, Logger, ReadTimeOutMilliseconds, WriteTimeOutMilliseconds);

    public void WriteSlaveId(int newSlaveId) => GetSlaveIdManagerCommunicator().SetNewSlaveId(SlaveId, newSlaveId);

    public bool ReadSlaveId() => GetSlaveIdManagerCommunicator().TryReadSlaveId(SlaveId);
}
