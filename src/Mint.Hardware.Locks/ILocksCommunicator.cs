/*
 * Lock-board operations; lock numbers start at 1, and in the tests GetLocksStatuses holds lock n
 * at index n-1.
 */
namespace Mint.Hardware.Locks;

public interface ILocksCommunicator
{
    byte SlaveId { get; set; }

    List<int>? GetOpenedLocks();
    List<int>? GetClosedLocks();
    List<bool>? GetLocksStatuses();
    bool OpenLock(int lockNumber);
    bool OpenLock(int lockNumber, int delay);
    bool IsLockOpened(int lockNumber);
    void WriteSlaveId(int newSlaveId);
    bool ReadSlaveId();
}
