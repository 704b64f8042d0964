/*
 * Adds fresh-box temperature control to the lock operations; setters report success as a bool,
 * getters return nullable results, and the tests number boxes from 1 up to the box count.
 */
namespace Mint.Hardware.Locks.FreshBox;

public interface IFreshBoxCommunicator : ILocksCommunicator
{
    bool SetDesiredTemperature(int boxNumber, float temperature);
    bool SetTemperatureDeviation(int boxNumber, float deviation);
    bool SetDesiredTemperatureAndDeviation(int boxNumber, float temperature, float deviation);
    bool SetDesiredTemperatureAndDeviation(int boxNumber, FreshBoxDataModel dataModel);
    List<float>? GetTemperatures();
    float? GetTemperature(int boxNumber);
    FreshBoxDataModel? GetFullInfoForBox(int boxNumber);
    List<FreshBoxDataModel>? GetFullInfoForBoxes();
}
