// dotnet run --project examples/LocksExample -- <port> <slaveId> <deviceType> <lock>
using Mint.Hardware.Locks;
using Mint.Hardware.Locks.FreshBox;

// The arguments are port, slave id, DeviceType code and lock number; a missing or non-numeric one
// throws before any port is touched.
var (port, slaveId, deviceType, lockNumber) = (args[0], int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));
var locks = Communicator.GetLocksCommunicator(port, slaveId, deviceType);
Console.WriteLine($"Lock {lockNumber} opened: {locks.OpenLock(lockNumber)}");
// A null list from a failed read prints as an empty list.
Console.WriteLine($"Opened locks: {string.Join(", ", locks.GetOpenedLocks() ?? new())}");
// Box readings are printed only when the returned communicator also implements
// IFreshBoxCommunicator.
if (locks is IFreshBoxCommunicator freshBox)
{
    foreach (var box in freshBox.GetFullInfoForBoxes() ?? new())
        Console.WriteLine($"Box: {box.Temperature} °C, desired {box.DesireTemperature} ± {box.Deviation}");
}

var listener = StatusListener.Instance;
listener.LockStatusChanged += (comPort, id, number, isOpen, _) => Console.WriteLine($"{comPort} #{id}: lock {number} {(isOpen ? "opened" : "closed")}");
listener.ReadSuccessHandled += (comPort, id, _) => Console.WriteLine($"{comPort} #{id} answers");
listener.ReadErrorHandled += (comPort, id, _) => Console.WriteLine($"{comPort} #{id} doesn't answer");
listener.AddControllerToListening(port, slaveId, deviceType);
listener.StartListener();
// Lets the listener run for 20 seconds before stopping it.
Thread.Sleep(TimeSpan.FromSeconds(20));
listener.StopListener();
