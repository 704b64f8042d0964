/*
 * Temperature reading and target settings of one fresh box.
 */
namespace Mint.Hardware.Locks.FreshBox;

public class FreshBoxDataModel
{
    public float Temperature { get; set; }
    public float DesireTemperature { get; set; }
    public float Deviation { get; set; }
}
