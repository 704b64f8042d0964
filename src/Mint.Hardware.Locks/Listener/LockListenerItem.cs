/*
 * Holds one polled controller's address plus the listener's state for it: last known status per
 * 0-based lock index, whether it counts as working (null until first notified), and failed reads
 * since the last reset.
 */
using System.Collections.Concurrent;

namespace Mint.Hardware.Locks.Listener;

internal sealed class LockListenerItem
{
    public string ComPort { get; set; }
    public int SlaveId { get; set; }
    public int DeviceType { get; set; }
    public object AdditionalData { get; set; }

    public ConcurrentDictionary<int, bool> Statuses { get; }
    public bool? IsWorking { get; set; }
    public int CountFailRead { get; set; }
    
    public LockListenerItem(string comPort, int slaveId, int deviceType, object additionalData)
    {
        ComPort = comPort;
        SlaveId = slaveId;
        DeviceType = deviceType;
        AdditionalData = additionalData;
        Statuses = new ConcurrentDictionary<int, bool>();
    }
}
