/*
 * Reads and writes fresh-box climate registers over Modbus, alongside the lock handling it
 * inherits. Each box owns FreshBoxRegisterAddressSize consecutive registers from
 * FreshBoxStartRegisterAddress, with subclasses supplying the block size, box count and field
 * offsets. Temperatures are stored as signed tenths of a degree in unsigned registers: setters
 * encode through the float overload of ConvertTemperature and getters decode through the ushort
 * one. The bulk read fetches every box in one request and slices it with the same offsets.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Mint.Hardware.Locks.Implementations;

namespace Mint.Hardware.Locks.FreshBox;

internal abstract class BaseFreshBoxLocksCommunicator : BaseLocksCommunicator, IFreshBoxCommunicator
{
    protected override ushort OpenLockRegisterAddress { get; }
    
    protected abstract ushort FreshBoxesCount { get; }
    protected abstract ushort FreshBoxStartRegisterAddress { get; }
    protected abstract ushort FreshBoxRegisterAddressSize { get; }
    protected abstract ushort FreshBoxTemperatureRegisterAddressOffset { get; }
    protected abstract ushort FreshBoxDesiredTemperatureRegisterAddressOffset { get; }
    protected abstract ushort FreshBoxDeviationRegisterAddressOffset { get; }
    
    public BaseFreshBoxLocksCommunicator(string portName, int baudRate, int slaveId)
        : base(portName, baudRate, slaveId)
    { }
    
    public bool SetDesiredTemperature(int boxNumber, float temperature)
    {
        return Write(SlaveId, GetFreshBoxAddress(boxNumber, FreshBoxDesiredTemperatureRegisterAddressOffset), ConvertTemperature(temperature));
    }

    public bool SetTemperatureDeviation(int boxNumber, float deviation)
    {
        // Math.Abs stores the deviation as a magnitude, so -1.5 and 1.5 both write 15.
        return Write(SlaveId, GetFreshBoxAddress(boxNumber, FreshBoxDeviationRegisterAddressOffset), ConvertTemperature(Math.Abs(deviation)));
    }

    public bool SetDesiredTemperatureAndDeviation(int boxNumber, float temperature, float deviation)
    {
        // These are two separate requests in this order; a failed first write skips the second,
        // but a failed second write leaves the new desired temperature already stored.
        if (!SetDesiredTemperature(boxNumber, temperature))
            return false;

        return SetTemperatureDeviation(boxNumber, deviation);
    }

    public bool SetDesiredTemperatureAndDeviation(int boxNumber, FreshBoxDataModel dataModel)
        => SetDesiredTemperatureAndDeviation(boxNumber, dataModel.DesireTemperature, dataModel.Deviation);
    
    public List<float>? GetTemperatures() => GetFullInfoForBoxes()?.Select(i => i.Temperature).ToList();
    
    public float? GetTemperature(int boxNumber)
    {
        var registers = Read(SlaveId, GetFreshBoxAddress(boxNumber, FreshBoxTemperatureRegisterAddressOffset), 1);
        return registers != null ? ConvertTemperature(registers[0]) : null;
    }

    public FreshBoxDataModel? GetFullInfoForBox(int boxNumber)
    {
        // The whole block is read from offset 0, so the field offsets index straight into the
        // array and each must be smaller than FreshBoxRegisterAddressSize.
        var registers = Read(SlaveId, GetFreshBoxAddress(boxNumber, 0), FreshBoxRegisterAddressSize);
        if (registers == null)
            return null;

        return new FreshBoxDataModel
        {
            Temperature = ConvertTemperature(registers[FreshBoxTemperatureRegisterAddressOffset])!.Value,
            DesireTemperature = ConvertTemperature(registers[FreshBoxDesiredTemperatureRegisterAddressOffset])!.Value,
            Deviation = ConvertTemperature(registers[FreshBoxDeviationRegisterAddressOffset])!.Value
        };
    }
    
    public List<FreshBoxDataModel>? GetFullInfoForBoxes()
    {
        var registers = Read(SlaveId, FreshBoxStartRegisterAddress, (ushort)(FreshBoxRegisterAddressSize * FreshBoxesCount));
        if (registers == null)
            return null;
        
        List<FreshBoxDataModel> infos = new();
        for (var i = 0; i < FreshBoxesCount; i++)
        {
            infos.Add(new()
            {
                Temperature = ConvertTemperature(registers[i * FreshBoxRegisterAddressSize + FreshBoxTemperatureRegisterAddressOffset])!.Value,
                DesireTemperature = ConvertTemperature(registers[i * FreshBoxRegisterAddressSize + FreshBoxDesiredTemperatureRegisterAddressOffset])!.Value,
                Deviation = ConvertTemperature(registers[i * FreshBoxRegisterAddressSize + FreshBoxDeviationRegisterAddressOffset])!.Value
            });
        }
        
        return infos;
    }

    /// <summary>
    /// Box numbers are 1-based: with start 100, size 4 and offset 2, box 3 maps to 100 + 2*4 + 2 =
    /// 110.
    /// </summary>
    private ushort GetFreshBoxAddress(int boxNumber, int offset) => (ushort)(FreshBoxStartRegisterAddress + ((boxNumber - 1) * FreshBoxRegisterAddressSize) + offset);

    private float? ConvertTemperature(ushort data)
    {
        try
        {
            // Casting to short reads the register as two's complement, so 65336 becomes -200 and
            // decodes to -20.0.
            float convTemperature = (short)data;
            return convTemperature / 10;
        }
        catch (Exception exception)
        {
            Logger.LogError("ConvertTemperature in Locks Exception: {0}", exception);
            return null;
        }
    }
    
    private ushort ConvertTemperature(float temperature)
    {
        Converter converter;
        // The read field must be assigned first for the struct to count as definitely assigned,
        // since writing ShortValue alone does not satisfy that for UshortValue.
        converter.UshortValue = 0;
        // Multiplying by 10 and casting truncates toward zero: -3.57 becomes -35, whose bits read
        // as ushort give 65501.
        converter.ShortValue = (short)(temperature * 10);
        return converter.UshortValue;
    }
    
    [StructLayout(LayoutKind.Explicit)]
    private struct Converter
    {
        [FieldOffset(0)] public ushort UshortValue;
        [FieldOffset(0)] public short ShortValue;
    }
}
