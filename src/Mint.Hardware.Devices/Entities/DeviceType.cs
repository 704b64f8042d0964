/*
 * Type codes of lock boards; the tests also pass them as plain ints.
 */
namespace Mint.Hardware.Devices.Entities;

public enum DeviceType
{
    MintBox = 1,
    MintBoxv2 = 2,
    FreshBox = 11,
    MintBox3 = 101,
    FreshBoxSorokin = 111
}
