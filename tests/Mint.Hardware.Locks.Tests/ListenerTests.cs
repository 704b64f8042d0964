/*
 * Exercises the shared StatusListener singleton against LockBoard: events for lock changes and for
 * answering or silent controllers, the cached lock and working statuses, and manual overrides.
 * Every test uses the same instance, so each one stops it and clears its controllers and handlers
 * in a finally block, and no polling or handler outlives the test.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Mint.Hardware.Devices.Entities;
using Stubs;

namespace Mint.Hardware.Locks.Tests;

public class ListenerTests
{
    private readonly StatusListener _listener = StatusListener.Instance;

    [Fact]
    public void ReportsLockChangesOfARunningBoard()
    {
        // Type 2 makes LockBoard keep the lock bits in register 1005.
        LockBoard board = new(2, 20);
        ConcurrentQueue<(int, bool)> changes = new();
        var answers = 0;
        _listener.LockStatusChanged += (_, _, lockNumber, isOpen, _) => changes.Enqueue((lockNumber, isOpen));
        _listener.ReadSuccessHandled += (_, _, _) => Interlocked.Increment(ref answers);
        _listener.AddControllerToListening(board.PortName, 20, DeviceType.MintBoxv2);
        _listener.StartListener();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => answers == 1, 5000));
            // The polling thread doesn't keep the process alive when it ends without StopListener
            var loopThread = (Thread)typeof(StatusListener).GetField("_loopThread", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_listener)!;
            // The field is read by its private name _loopThread, so renaming it breaks this test.
            Assert.True(loopThread.IsBackground);
            var locks = Communicator.GetLocksCommunicator(board.PortName, 20, DeviceType.MintBoxv2);
            Assert.True(locks.OpenLock(4));
            Assert.True(SpinWait.SpinUntil(() => changes.Contains((4, true)), 5000));
            board.Close(4);
            Assert.True(SpinWait.SpinUntil(() => changes.Contains((4, false)), 5000));
            // The success event is expected once, not on every poll.
            Assert.Equal(1, answers);
            Assert.True(_listener.GetControllerWorkingStatus(board.PortName, 20));

            _listener.StopListener();
            Thread.Sleep(500);
            Assert.True(locks.OpenLock(5));
            Thread.Sleep(500);
            Assert.DoesNotContain((5, true), changes);
            // Index 4 is lock 5, whose cached status is expected to stay closed once polling has
            // stopped.
            Assert.False(_listener.GetControllerLocksStatus(board.PortName, 20)[4]);

            // Manual changes update the cached statuses without touching the board.
            _listener.ChangeLockStatusManually(board.PortName, 20, 5, true);
            _listener.ChangeControllerWorkingStatus(board.PortName, 20, false);
            Assert.True(_listener.GetControllerLocksStatus(board.PortName, 20)[4]);
            Assert.False(_listener.GetControllerWorkingStatus(board.PortName, 20));
        }
        finally
        {
            StopAndClear();
        }
        // Once cleared, the controller is unknown and its statuses come back null.
        Assert.Null(_listener.GetControllerLocksStatus(board.PortName, 20));
    }

    [Fact]
    public void ReportsAControllerThatDoesNotAnswer()
    {
        LockBoard board = new(1, 21);
        var errors = 0;
        _listener.NumberOfAttemptsBeforeErrorNotification = 2;
        _listener.ReadErrorHandled += (_, _, _) => Interlocked.Increment(ref errors);
        // Slave 22 is polled on a board that answers only 21, so every poll fails.
        _listener.AddControllerToListening(board.PortName, 22, 1);
        _listener.StartListener();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => errors == 1, 5000));
            Assert.False(_listener.GetControllerWorkingStatus(board.PortName, 22));
        }
        finally
        {
            // Resets the shared threshold to 50 so later tests don't inherit 2.
            _listener.NumberOfAttemptsBeforeErrorNotification = 50;
            StopAndClear();
        }
    }

    private void StopAndClear()
    {
        _listener.StopListener();
        _listener.ClearListeningControllers();
        _listener.ClearEvents();
    }
}
