// Stand-in for the Windows Bluetooth radio (Windows.Devices.Bluetooth), for machines without it.
// The peripherals come from the JSON file named by BLE_STUB_PERIPHERALS, read afresh on each use.
using System.Globalization;
using System.Text.Json;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth;

/// <summary>
/// Only three values exist here; the Windows enum also has others, such as ResourceInUse and
/// DeviceNotConnected.
/// </summary>
public enum BluetoothError { Success, RadioNotAvailable, OtherError }

/// <summary>
/// Only Uncached exists here; the Windows enum also has Cached.
/// </summary>
public enum BluetoothCacheMode { Uncached }

internal sealed record StubPeripheral(string Address, string? LocalName, string? Name, short Rssi,
    List<Guid>? ServiceUuids, Dictionary<Guid, List<Guid>>? Gatt)
{
    public ulong BluetoothAddress => ulong.Parse(Address, NumberStyles.HexNumber);

    /// <summary>Null when the file is missing (no radio); throws when it cannot be read as peripherals.</summary>
    public static List<StubPeripheral>? Load()
    {
        var path = Environment.GetEnvironmentVariable("BLE_STUB_PERIPHERALS");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        return JsonSerializer.Deserialize<List<StubPeripheral>>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException($"{path} holds no peripherals");
    }

    public static StubPeripheral? Find(ulong address) => Load()?.FirstOrDefault(p => p.BluetoothAddress == address);
}

public sealed class BluetoothLEDevice : IDisposable
{
    private readonly ulong address;

    private BluetoothLEDevice(ulong address, string name) { this.address = address; Name = name; }

    public string Name { get; }

    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address)
    {
        var peripheral = StubPeripheral.Find(address);
        return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice(address, peripheral.Name ?? string.Empty));
    }

    public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
    {
        var peripheral = StubPeripheral.Find(address);
        var services = peripheral?.Gatt?.Keys.Where(uuid => uuid == serviceUuid)
            .Select(uuid => new GattDeviceService(address, uuid)).ToList() ?? [];
        var status = peripheral == null ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success;
        return Task.FromResult(new GattDeviceServicesResult(status, services));
    }

    /// <summary>
    /// Does nothing here, while disposing the Windows device releases it.
    /// </summary>
    public void Dispose() { }
}
