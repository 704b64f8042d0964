/*
 * States a vending lock can report, including one that doesn't work.
 */
namespace Mint.Hardware.Locks.VendingBox;

public enum VendingLockStatus
{
    NotWorking = -1,
    Opened = 0,
    Closed = 1
}
