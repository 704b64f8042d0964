/*
 * Drives the locks library against LockBoard, which serves Modbus on a pseudo-terminal; each test
 * builds its own board with its own slave id. Each test gets its communicator from
 * Communicator.GetLocksCommunicator and checks opened and closed locks, fresh-box temperatures,
 * vending lock states, slave id changes and how calls to an absent slave fail.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Mint.Hardware.Locks.FreshBox;
using Mint.Hardware.Locks.VendingBox;
using Mint.Hardware.Modbus.Communications;
using Stubs;

namespace Mint.Hardware.Locks.Tests;

public class BoardTests
{
    /// <summary>
    /// Type 1 makes LockBoard use lock register 1002 and type 101 register 1005, so both layouts
    /// are covered.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(101)]
    public void OpensLocksAndReadsTheirStatuses(int deviceType)
    {
        LockBoard board = new(deviceType, 7);
        var locks = Communicator.GetLocksCommunicator(board.PortName, 7, deviceType);

        Assert.True(locks.OpenLock(2));
        Assert.True(locks.OpenLock(5, 3));
        Assert.True(locks.IsLockOpened(5));
        // LockBoard starts with all 16 lock bits set, which means closed; opening locks 2 and 5
        // clears bits 1 and 4, leaving 14 closed.
        Assert.Equal([2, 5], locks.GetOpenedLocks());
        Assert.Equal(14, locks.GetClosedLocks()!.Count);
        Assert.Equal([false, true, false], locks.GetLocksStatuses()!.Take(3));

        // Close sets the lock's bit again, as a door shut by hand would.
        board.Close(2);
        Assert.False(locks.IsLockOpened(2));
        Assert.Equal([5], locks.GetOpenedLocks());
    }

    [Theory]
    [InlineData(11, 2)]
    [InlineData(111, 4)]
    public void SetsAndReadsFreshBoxTemperatures(int deviceType, int boxesCount)
    {
        LockBoard board = new(deviceType, 8);
        var freshBox = (IFreshBoxCommunicator)Communicator.GetLocksCommunicator(board.PortName, 8, deviceType);
        // LockBoard stores tenths of a degree, so -3.5 becomes -35 in register 1100 + (box - 1) *
        // 10, for example 1130 for box 4.
        board.SetTemperature(boxesCount, -3.5f);

        // The deviation written as -1.5 is expected back as 1.5.
        Assert.True(freshBox.SetDesiredTemperatureAndDeviation(boxesCount, -4.5f, -1.5f));
        var info = freshBox.GetFullInfoForBox(boxesCount)!;
        Assert.Equal((-3.5f, -4.5f, 1.5f), (info.Temperature, info.DesireTemperature, info.Deviation));
        var infos = freshBox.GetFullInfoForBoxes()!;
        Assert.Equal(boxesCount, infos.Count);
        Assert.Equal(-4.5f, infos[^1].DesireTemperature);
        Assert.Equal(-3.5f, freshBox.GetTemperature(boxesCount));
        Assert.Equal(-3.5f, freshBox.GetTemperatures()![^1]);

        Assert.True(freshBox.OpenLock(1));
        Assert.Equal([1], freshBox.GetOpenedLocks());
    }

    [Fact]
    public void OpensAndClosesVendingLocks()
    {
        // LockBoard gives a vending board 16 working locks out of 64, all closed, and marks lock
        // 17 and every lock after it as not working.
        LockBoard board = new(LockBoard.VendingBox, 9);
        var vending = (VendingLocksCommunicator)Communicator.GetLocksCommunicator(board.PortName, 9, 0xDEAD);

        Assert.True(vending.OpenLock(3));
        Assert.Equal(VendingLockStatus.Opened, vending.GetLockStatus(3));
        Assert.Equal([3], vending.GetOpenedLocksByLocksCount(16));
        Assert.Equal(15, vending.GetClosedLocksByLocksCount(16)!.Count);
        Assert.Equal([17, 18], vending.GetNotWorkedLocksByLocksCount(18));
        Assert.Equal(16, vending.GetLocksCount());

        Assert.True(vending.CloseLock(3));
        Assert.Equal(VendingLockStatus.Closed, vending.GetLockStatus(3));
        Assert.Empty(vending.GetOpenedLocks());
        Assert.Throws<NotSupportedException>(() => vending.WriteSlaveId(10));
    }

    [Fact]
    public void WritesANewSlaveId()
    {
        // LockBoard stores a write to register 1000 like any other register, so from then on it
        // answers to slave 11.
        LockBoard board = new(2, 10);
        Communicator.GetLocksCommunicator(board.PortName, 10, 2).WriteSlaveId(11);

        Assert.True(Communicator.GetLocksCommunicator(board.PortName, 11, 2).ReadSlaveId());
        Assert.False(Communicator.GetLocksCommunicator(board.PortName, 10, 2).ReadSlaveId());
    }

    [Fact]
    public void GivesNothingAndWarnsWhenNoBoardAnswers()
    {
        WarningsLogger logger = new();
        Communicator.Settings.Logger = logger;
        Communicator.Settings.ReadTimeOutMilliseconds = 100;
        LockBoard board = new(LockBoard.VendingBox, 12);

        // A read timeout of 100 ms is expected to read back as 300.
        Assert.Equal(300, Communicator.Settings.ReadTimeOutMilliseconds);
        // The board answers only slave 12, so each of these three calls to slave 13 waits out the
        // timeout.
        Assert.Null(Communicator.GetLocksCommunicator(board.PortName, 13, 1).GetLocksStatuses());
        Assert.False(Communicator.GetLocksCommunicator(board.PortName, 13, 1).OpenLock(1));
        var vending = (VendingLocksCommunicator)Communicator.GetLocksCommunicator(board.PortName, 13, 0xDEAD);
        Assert.Equal(VendingLockStatus.NotWorking, vending.GetLockStatus(1));
        // The text is BasicModbusCoreCommunicator's no-answer warning after formatting.
        Assert.Equal(3, logger.Warnings.Count(w => w == $"No answer from slave 13 on {board.PortName}"));

        // The board answers a read of more than 125 registers with a Modbus exception
        Assert.Null(new BasicModbusCoreCommunicator(board.PortName, 115200, 300, 300) { Logger = logger }.Read(12, 0, 126));
        // A count of 126 gets exception code 3 from the board, which Transact logs as an exception
        // answer.
        Assert.Contains(logger.Warnings, w => w.Contains("exception 3"));
    }

    /// <summary>
    /// Keeps each logged message as formatted text at any level; IsEnabled is always true, so
    /// nothing is filtered out.
    /// </summary>
    private class WarningsLogger : ILogger
    {
        public ConcurrentQueue<string> Warnings { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Warnings.Enqueue(formatter(state, exception));
    }
}
