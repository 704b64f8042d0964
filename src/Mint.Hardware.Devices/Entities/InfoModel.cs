/*
 * Holds a device type as a raw int, which DeviceTypeHelper accepts.
 */
namespace Mint.Hardware.Devices.Entities;

public class InfoModel
{
    public int Type { get; set; }
}
