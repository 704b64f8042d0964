/*
 * Drives a vending-box lock controller that gives each lock its own Modbus register, starting with
 * lock 1 at FirstLockRegisterAddress. Reads fetch a run of consecutive registers and map each
 * value, read as a signed short, to a VendingLockStatus; writing 1 or 0 to a lock's register opens
 * or closes it. The filtering helpers return the 1-based numbers of locks whose status matches.
 */
using Mint.Hardware.Modbus.Communications;
using Mint.Hardware.Modbus.Helpers;

namespace Mint.Hardware.Locks.VendingBox;

public abstract class BaseVendingLocksCommunicator : BasicModbusCoreCommunicator, ILocksCommunicator
{
    public byte SlaveId { get; set; }

    protected abstract ushort FirstLockRegisterAddress { get; }
    protected abstract ushort MaxLocksCount { get; }
    protected abstract ushort LocksCountRegisterAddresses { get; }
    
    protected BaseVendingLocksCommunicator(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, Communicator.Settings.ReadTimeOutMilliseconds, Communicator.Settings.WriteTimeOutMilliseconds)
    {
        Logger = Communicator.Settings.Logger;
        SlaveId = (byte)slaveId;
    }
    
    public List<int> GetOpenedLocks() => GetLocksByStatus(VendingLockStatus.Opened, MaxLocksCount);

    public List<int> GetClosedLocks() => GetLocksByStatus(VendingLockStatus.Closed, MaxLocksCount);
    
    public List<bool>? GetLocksStatuses()
    {
        var registers = Read(SlaveId, FirstLockRegisterAddress, MaxLocksCount);
        if (registers == null)
            return null;
        
        List<bool> status = new();
        // Only zero versus nonzero matters here: a zero register yields true and any other value,
        // whatever status it encodes, yields false.
        foreach (var register in registers)
            status.Add(register == 0);

        return status;
    }

    /// <summary>
    /// The delay argument is ignored and the plain open write is sent.
    /// </summary>
    public bool OpenLock(int lockNumber, int delay) => OpenLock(lockNumber);

    public List<int>? GetOpenedLocksByLocksCount(int locksCount) => GetLocksByStatus(VendingLockStatus.Opened, locksCount);

    public List<int>? GetClosedLocksByLocksCount(int locksCount) => GetLocksByStatus(VendingLockStatus.Closed, locksCount);

    public List<int>? GetNotWorkedLocksByLocksCount(int locksCount) => GetLocksByStatus(VendingLockStatus.NotWorking, locksCount);

    private List<int>? GetLocksByStatus(VendingLockStatus status, int locksCount)
    {
        List<VendingLockStatus>? locksStatus = GetLocksStatusesByLocksCount(locksCount);
        if (locksStatus == null)
            return null;

        List<int> locks = new();
        // Positions map to 1-based lock numbers, so a match at index 0 is lock 1.
        for (int i = 0; i < locksStatus.Count; i++)
        {
            if (locksStatus[i] == status)
                locks.Add(i + 1);
        }

        return locks;
    }
    
    public List<VendingLockStatus>? GetLocksStatusesByLocksCount(int? locksCount = null)
    {
        // Without a count, all MaxLocksCount registers from the first lock are read.
        locksCount ??= MaxLocksCount;
        ushort[]? registers = Read(SlaveId, FirstLockRegisterAddress, (ushort)locksCount);
        if (registers == null)
            return null;
        
        List<VendingLockStatus> status = new();
        foreach (var register in registers)
            status.Add((VendingLockStatus)(short)register);

        return status;
    }

    public bool OpenLock(int lockNumber) => Write(SlaveId, GetLockRegisterAddress(lockNumber), 1);

    public bool IsLockOpened(int lockNumber)
    {
        var status = GetLockStatus(lockNumber);
        // GetLockStatus turns a failed read into NotWorking, so a read failure is also reported as
        // opened.
        return status == VendingLockStatus.Opened || status == VendingLockStatus.NotWorking;
    }

    public bool CloseLock(int lockNumber) => Write(SlaveId, GetLockRegisterAddress(lockNumber), 0);

    public VendingLockStatus GetLockStatus(int lockNumber)
    {
        var registers = Read(SlaveId, GetLockRegisterAddress(lockNumber), 1);
        if (registers == null)
            return VendingLockStatus.NotWorking;

        return (VendingLockStatus)(short)registers[0];
    }

    public void WriteSlaveId(int newSlaveId) => throw new NotSupportedException();

    public bool ReadSlaveId() => GetSlaveIdManagerCommunicator().TryReadSlaveId(SlaveId);

    public int GetLocksCount()
    {
        var registers = Read(SlaveId, LocksCountRegisterAddresses, 1);
        // A failed read reports zero locks.
        return registers == null ? 0 : registers[0];
    }
    
    /// <summary>
    /// Lock 5 maps to FirstLockRegisterAddress + 4.
    /// </summary>
    private ushort GetLockRegisterAddress(int lockNumber) => (ushort)(FirstLockRegisterAddress + lockNumber - 1);
    
    private SlaveIdManagerCommunicator GetSlaveIdManagerCommunicator()
        => new(PortName, 115200, Logger, ReadTimeOutMilliseconds, WriteTimeOutMilliseconds);
}
