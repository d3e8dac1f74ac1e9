// Stand-in for the Windows Bluetooth radio (Windows.Devices.Bluetooth.GenericAttributeProfile): the
// GATT services of the BLE_STUB_PERIPHERALS file; a characteristic echoes writes back as notifications.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

/// <summary>
/// The Windows enum also has ProtocolError and AccessDenied.
/// </summary>
public enum GattCommunicationStatus { Success, Unreachable }

public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

/// <summary>
/// Only WriteWithoutResponse exists here; the Windows enum also has WriteWithResponse.
/// </summary>
public enum GattWriteOption { WriteWithoutResponse }

public sealed record GattDeviceServicesResult(GattCommunicationStatus Status, IReadOnlyList<GattDeviceService> Services);

public sealed record GattCharacteristicsResult(GattCommunicationStatus Status, IReadOnlyList<GattCharacteristic> Characteristics);

public sealed class GattValueChangedEventArgs(IBuffer value)
{
    public IBuffer CharacteristicValue { get; } = value;
}

public sealed class GattDeviceService(ulong address, Guid uuid) : IDisposable
{
    public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
    {
        var peripheral = StubPeripheral.Find(address);
        var characteristics = peripheral?.Gatt?.GetValueOrDefault(uuid)?.Where(c => c == characteristicUuid)
            .Select(_ => new GattCharacteristic(address)).ToList() ?? [];
        var status = peripheral == null ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success;
        return Task.FromResult(new GattCharacteristicsResult(status, characteristics));
    }

    public void Dispose() { }
}

public sealed class GattCharacteristic(ulong address)
{
    private GattClientCharacteristicConfigurationDescriptorValue configuration;

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue value)
    {
        // This stub only remembers the value and always returns Success, even for a peripheral
        // gone from the file, whereas Windows writes the descriptor to the device.
        configuration = value;
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption option)
    {
        if (StubPeripheral.Find(address) == null) return Task.FromResult(GattCommunicationStatus.Unreachable);
        // A loopback device: what is written comes back as a notification.
        if (configuration == GattClientCharacteristicConfigurationDescriptorValue.Notify)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value));
        }
        return Task.FromResult(GattCommunicationStatus.Success);
    }
}
