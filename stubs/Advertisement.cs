// Stand-in for the Windows Bluetooth radio (Windows.Devices.Bluetooth.Advertisement): a watcher
// that, once started, reports the peripherals of the BLE_STUB_PERIPHERALS file about every half second.
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

/// <summary>
/// Only Active exists here; the Windows enum also has Passive and None.
/// </summary>
public enum BluetoothLEScanningMode { Active }

public sealed class BluetoothLEAdvertisement
{
    public string LocalName { get; init; } = string.Empty;
    public IList<Guid> ServiceUuids { get; init; } = new List<Guid>();
}

public sealed class BluetoothLEAdvertisementFilter
{
    public BluetoothLEAdvertisement Advertisement { get; } = new();
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs(ulong address, short rssi, BluetoothLEAdvertisement advertisement)
{
    public ulong BluetoothAddress { get; } = address;
    public short RawSignalStrengthInDBm { get; } = rssi;
    public BluetoothLEAdvertisement Advertisement { get; } = advertisement;
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
{
    public BluetoothError Error { get; } = error;
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private readonly object gate = new();
    private CancellationTokenSource? rounds;

    /// <summary>
    /// ScanningMode and AllowExtendedAdvertisements are stored but never read here, while the
    /// Windows watcher scans according to them.
    /// </summary>
    public BluetoothLEScanningMode ScanningMode { get; set; }
    public bool AllowExtendedAdvertisements { get; set; }
    public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new();

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start()
    {
        lock (gate)
        {
            if (rounds != null) return;
            rounds = new CancellationTokenSource();
            var token = rounds.Token;
            _ = Task.Run(() => RunRoundsAsync(token));
        }
    }

    public void Stop() => Stop(BluetoothError.Success);

    private void Stop(BluetoothError error)
    {
        lock (gate)
        {
            if (rounds == null) return;
            rounds.Cancel();
            rounds = null;
        }
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(error));
    }

    private async Task RunRoundsAsync(CancellationToken token)
    {
        while (true)
        {
            try { await Task.Delay(500, token); }
            catch (OperationCanceledException) { return; }

            List<StubPeripheral>? peripherals;
            try { peripherals = StubPeripheral.Load(); }
            catch (Exception) { Stop(BluetoothError.OtherError); return; }
            if (peripherals == null) { Stop(BluetoothError.RadioNotAvailable); return; }

            var filter = AdvertisementFilter.Advertisement.ServiceUuids;
            foreach (var peripheral in peripherals)
            {
                var uuids = peripheral.ServiceUuids ?? [];
                if (filter.Count > 0 && !uuids.Any(filter.Contains)) continue;
                var advertisement = new BluetoothLEAdvertisement { LocalName = peripheral.LocalName ?? string.Empty, ServiceUuids = uuids };
                // Under the gate, so that no advertisement is reported once Stop has returned.
                lock (gate)
                {
                    if (token.IsCancellationRequested) return;
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(peripheral.BluetoothAddress, peripheral.Rssi, advertisement));
                }
            }
        }
    }
}
