// Stand-in for a Mint controller board: dotnet run --project stubs/LockBoard -- <deviceType> <slaveId> [linkPath]
// Prints its serial port; `close N` (door N shut) and `temp B T` (box B's sensor reads T degrees) on standard input.
using System.Globalization;
using Stubs;

LockBoard board = new(int.Parse(args[0]), byte.Parse(args[1]), args.Length > 2 ? args[2] : null);
Console.WriteLine(board.PortName);
while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words is ["close", var lockNumber])
        board.Close(int.Parse(lockNumber));
    else if (words is ["temp", var boxNumber, var temperature])
        board.SetTemperature(int.Parse(boxNumber), float.Parse(temperature, CultureInfo.InvariantCulture));
}
Thread.Sleep(Timeout.Infinite);
