/*
 * Scans for Bluetooth LE peripherals, keeps a table of devices seen, and links one connected
 * device's MIDI I/O characteristic to events sent through Protocol.WriteEvent. Each advertisement
 * goes to PublishDeviceFound, which merges the sighting into the shared devices dictionary and
 * reports it. A background loop started in the constructor drops entries not seen for 8 seconds.
 * StartScan and StopScan replace or stop the watcher under watcherLock and bump watcherGeneration,
 * so a Stopped event from an older watcher is ignored. ConnectAsync stops scanning, tears down any
 * earlier link, resolves the service and characteristic, and enables notifications; notifications
 * become midiData events, and WriteAsync sends base64 payloads back.
 */
using System.Globalization;
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

/// <summary>
/// Owns the advertisement watcher, the device table and at most one GATT connection at a time.
/// </summary>
internal sealed class Bridge : IDisposable
{
    /// <summary>
    /// Serves as the advertisement filter in filtered scans, as the marker checked in every
    /// advertisement, and as the GATT service looked up on connect.
    /// </summary>
    private static readonly Guid MidiServiceUuid = Guid.Parse("03B80E5A-EDE8-4B33-A751-6CE34EC4C700");
    /// <summary>
    /// The one characteristic in that service used both for incoming notifications and for outgoing
    /// writes.
    /// </summary>
    private static readonly Guid MidiIoCharacteristicUuid = Guid.Parse("7772E5DB-3868-4112-A1A9-F2669D106BF3");

    /// <summary>
    /// Mutable record of one peripheral; the instance stays in the dictionary and is updated in
    /// place by later sightings.
    /// </summary>
    private sealed class BleDevice
    {
        public BleDevice(ulong address, string name, short rssi)
        {
            Address = address;
            Name = name;
            // An empty or whitespace-only name gives HasName false, and only a later non-blank
            // name through Update can set it true.
            HasName = !string.IsNullOrWhiteSpace(name);
            Rssi = rssi;
            // Stamped at creation so the expiry loop counts from the first sighting.
            LastSeenUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public BleDevice(ulong address, string name, short rssi, bool advertisesMidiService)
            : this(address, name, rssi)
        {
            AdvertisesMidiService = advertisesMidiService;
        }

        public bool AdvertisesMidiService { get; private set; }

        public ulong Address { get; }
        public string Name { get; private set; }
        public bool HasName { get; private set; }
        public short Rssi { get; private set; }
        public long LastSeenUnixMs { get; private set; }

        /// <summary>
        /// Passing the current flag into the OR in the full overload leaves AdvertisesMidiService
        /// unchanged.
        /// </summary>
        public BleDevice Update(string name, short rssi)
        {
            return Update(name, rssi, AdvertisesMidiService);
        }

        public BleDevice Update(string name, short rssi, bool advertisesMidiService)
        {
            // A blank name never overwrites a known one, so a packet without a local name keeps a
            // name learned earlier from another packet or from the background lookup.
            if (!string.IsNullOrWhiteSpace(name))
            {
                Name = name;
                HasName = true;
            }

            Rssi = rssi;
            // Sticky: once any packet listed the MIDI service, the flag stays true even if later
            // packets omit it.
            AdvertisesMidiService |= advertisesMidiService;
            LastSeenUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Returning the same instance lets this serve directly as the AddOrUpdate update
            // result.
            return this;
        }
    }

    /// <summary>
    /// Keyed by the 64-bit Bluetooth address and touched from advertisement callbacks, name-lookup
    /// tasks and the expiry loop, hence a concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, BleDevice> devices = new();
    /// <summary>
    /// Used as a set of addresses with a name lookup running; TryAdd acts as the guard that allows
    /// one lookup per address at a time.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, byte> nameResolveInFlight = new();
    private readonly CancellationTokenSource cts = new();
    private BluetoothLEAdvertisementWatcher watcher;
    private readonly Task expiryLoop;
    private BluetoothLEDevice? connectedDevice;
    private GattDeviceService? midiService;
    private GattCharacteristic? midiIoCharacteristic;
    /// <summary>
    /// Set before the device is opened, so a failed attempt still reports disconnected for that id,
    /// and read by the expiry loop to keep the connected device listed.
    /// </summary>
    private ulong? connectedAddress;
    private bool currentScanUnfiltered;
    /// <summary>
    /// Incremented by every StartScan and StopScan; each watcher's Stopped handler compares it with
    /// the value captured when that watcher was created.
    /// </summary>
    private int watcherGeneration;
    private readonly object watcherLock = new();

    public Bridge()
    {
        // The initial watcher is filtered and is not started until StartScan runs.
        watcher = CreateWatcher(unfiltered: false, watcherGeneration);
        expiryLoop = Task.Run(ExpiryLoopAsync);
    }

    private BluetoothLEAdvertisementWatcher CreateWatcher(bool unfiltered, int generation)
    {
        // Active scanning sends scan requests, so names carried in scan responses can reach the
        // Received handler.
        var next = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
            AllowExtendedAdvertisements = true
        };

        // A filtered watcher delivers only advertisements listing the MIDI service UUID; an
        // unfiltered one delivers all of them.
        if (!unfiltered)
        {
            next.AdvertisementFilter.Advertisement.ServiceUuids.Add(MidiServiceUuid);
        }

        next.Received += OnAdvertisementReceived;
        next.Stopped += (_, args) =>
        {
            lock (watcherLock)
            {
                // A stop from a superseded watcher, or from StopScan (which bumps the generation
                // before stopping), fails this check, so only an unexpected stop of the current
                // watcher is reported.
                if (generation != watcherGeneration)
                {
                    return;
                }

                Protocol.WriteEvent(new
                {
                    type = "scanStopped",
                    error = args.Error.ToString(),
                    unfiltered,
                    generation
                });
                // A clean stop or a missing radio is only reported; any other error restarts
                // scanning in the same filter mode with the current generation, so the new
                // watcher's own Stopped events still pass the check above.
                if (args.Error != BluetoothError.Success && args.Error != BluetoothError.RadioNotAvailable)
                {
                    try
                    {
                        watcher.Received -= OnAdvertisementReceived;
                    }
                    catch
                    {
                    }

                    // Recreate the underlying scanner to avoid stopped->start race on the same instance.
                    watcher = CreateWatcher(currentScanUnfiltered, watcherGeneration);
                    watcher.Start();
                    Protocol.WriteEvent(new
                    {
                        type = "scanStarted",
                        unfiltered = currentScanUnfiltered,
                        recovered = true,
                        generation = watcherGeneration,
                        serviceUuid = currentScanUnfiltered ? null : MidiServiceUuid.ToString()
                    });
                }
            }
        };

        return next;
    }

    public void StartScan() => StartScan(false);

    public void StartScanUnfiltered() => StartScan(true);

    private void StartScan(bool unfiltered)
    {
        lock (watcherLock)
        {
            currentScanUnfiltered = unfiltered;
            // Bumping before stopping the old watcher makes its Stopped event fail the generation
            // check, so it is neither reported nor restarted.
            watcherGeneration++;

            var localGeneration = watcherGeneration;
            var localWatcher = watcher;
            try
            {
                localWatcher.Stop();
            }
            catch
            {
            }

            try
            {
                localWatcher.Received -= OnAdvertisementReceived;
            }
            catch
            {
            }

            watcher = CreateWatcher(unfiltered, localGeneration);

            // After clearing, the new scan reports every device again as freshly found, and name
            // lookups may start anew.
            devices.Clear();
            nameResolveInFlight.Clear();
            watcher.Start();
            Protocol.WriteEvent(new
            {
                type = "scanStarted",
                unfiltered,
                generation = localGeneration,
                serviceUuid = unfiltered ? null : MidiServiceUuid.ToString()
            });
        }
    }

    public void StopScan()
    {
        lock (watcherLock)
        {
            watcherGeneration++;
            var localGeneration = watcherGeneration;
            // No replacement watcher is made, so scanning stays off until StartScan creates a new
            // one.
            watcher.Stop();
            Protocol.WriteEvent(new { type = "scanStopped", error = (string?)null, unfiltered = currentScanUnfiltered, generation = localGeneration });
        }
    }


    public async Task ConnectAsync(string id)
    {
        // Expects the uppercase hex form used in events, e.g. "1A2B3C4D5E6F" parses to address
        // 0x1A2B3C4D5E6F; a "0x" prefix is rejected by HexNumber.
        if (!ulong.TryParse(id, NumberStyles.HexNumber, null, out var address))
        {
            Protocol.WriteEvent(new { type = "error", message = "Invalid device id" });
            return;
        }

        // Windows 11 can keep "offline/cached" peripherals visible in scans.
        // Stop scanning before opening GATT session to avoid "device not found" boundaries.
        StopScan();
        // Keeps at most one connection and emits disconnected for any earlier id before this one
        // is recorded.
        await DisconnectAsync();

        connectedAddress = address;
        Protocol.WriteEvent(new { type = "connecting", id });
        connectedDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

        if (connectedDevice == null)
        {
            Protocol.WriteEvent(new { type = "error", message = "BluetoothLEDevice is null" });
            // Each failure path calls DisconnectAsync, which releases whatever was acquired so far
            // and, because connectedAddress is already set, emits disconnected for this id.
            await DisconnectAsync();
            return;
        }

        // Uncached makes the lookup query the device itself rather than a stored service list.
        var servicesResult = await connectedDevice.GetGattServicesForUuidAsync(MidiServiceUuid, BluetoothCacheMode.Uncached);
        if (servicesResult.Status != GattCommunicationStatus.Success || servicesResult.Services.Count == 0)
        {
            Protocol.WriteEvent(new { type = "error", message = $"GattServicesForUuid failed: {servicesResult.Status}" });
            await DisconnectAsync();
            return;
        }

        // Only the first matching service is used; the same holds for the characteristic below.
        midiService = servicesResult.Services[0];
        var charsResult = await midiService.GetCharacteristicsForUuidAsync(MidiIoCharacteristicUuid, BluetoothCacheMode.Uncached);
        if (charsResult.Status != GattCommunicationStatus.Success || charsResult.Characteristics.Count == 0)
        {
            Protocol.WriteEvent(new { type = "error", message = $"Midi I/O characteristic not found: {charsResult.Status}" });
            await DisconnectAsync();
            return;
        }

        midiIoCharacteristic = charsResult.Characteristics[0];
        // The handler is attached before notifications are enabled so the first notification is
        // not missed; DisconnectAsync detaches it if enabling fails.
        midiIoCharacteristic.ValueChanged += OnMidiValueChanged;

        var notify = await midiIoCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue.Notify);

        if (notify != GattCommunicationStatus.Success)
        {
            Protocol.WriteEvent(new { type = "error", message = $"Enable notify failed: {notify}" });
            await DisconnectAsync();
            return;
        }

        Protocol.WriteEvent(new { type = "connected", id, name = connectedDevice.Name });
    }

    public async Task DisconnectAsync()
    {
        // Teardown runs characteristic, then service, then device; each step swallows its own
        // exceptions so the rest still run, and with nothing connected the method emits nothing.
        if (midiIoCharacteristic != null)
        {
            try
            {
                midiIoCharacteristic.ValueChanged -= OnMidiValueChanged;
            }
            catch
            {
            }

            try
            {
                // Writing None to the configuration descriptor turns notifications off; failures
                // are ignored, for instance when the link is already gone.
                await midiIoCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None);
            }
            catch
            {
            }

            midiIoCharacteristic = null;
        }

        if (midiService != null)
        {
            try
            {
                midiService.Dispose();
            }
            catch
            {
            }

            midiService = null;
        }

        if (connectedDevice != null)
        {
            try
            {
                connectedDevice.Dispose();
            }
            catch
            {
            }

            connectedDevice = null;
        }

        if (connectedAddress.HasValue)
        {
            Protocol.WriteEvent(new { type = "disconnected", id = connectedAddress.Value.ToString("X") });
        }

        connectedAddress = null;
    }

    public async Task WriteAsync(string base64Data)
    {
        if (midiIoCharacteristic == null)
        {
            Protocol.WriteEvent(new { type = "error", message = "Not connected" });
            return;
        }

        // Invalid base64 throws a FormatException that propagates to the caller, since it is not
        // caught here.
        var bytes = Convert.FromBase64String(base64Data);
        using var writer = new DataWriter();
        writer.WriteBytes(bytes);

        // The peripheral sends no acknowledgement for this write type, so the status covers only
        // the local submission.
        var status = await midiIoCharacteristic.WriteValueAsync(
            writer.DetachBuffer(),
            GattWriteOption.WriteWithoutResponse);

        if (status != GattCommunicationStatus.Success)
        {
            Protocol.WriteEvent(new { type = "error", message = $"Write failed: {status}" });
        }
    }

    private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher unusedWatcher, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        var address = args.BluetoothAddress;
        var localName = args.Advertisement.LocalName ?? string.Empty;
        var rssi = args.RawSignalStrengthInDBm;
        var advertisesMidiService = args.Advertisement.ServiceUuids.Contains(MidiServiceUuid);

        var found = PublishDeviceFound(address, localName, rssi, advertisesMidiService, "advertisement");

        // A background lookup runs only while no usable name is known and no lookup for this
        // address is already running.
        if (!found.HasName && nameResolveInFlight.TryAdd(address, 0))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
                    var resolvedName = device?.Name ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(resolvedName))
                    {
                        return;
                    }

                    // The entry may already be gone after expiry or a new scan; the deviceUpdated
                    // event is sent either way, and the stored RSSI is kept.
                    if (devices.TryGetValue(address, out var current))
                    {
                        current.Update(resolvedName, current.Rssi);
                    }

                    Protocol.WriteEvent(new { type = "deviceUpdated", id = address.ToString("X"), name = resolvedName });
                }
                catch (Exception ex)
                {
                    Protocol.WriteEvent(new { type = "error", message = ex.Message });
                }
                finally
                {
                    // Releasing the guard in finally lets a later advertisement retry after a
                    // failed or nameless lookup.
                    nameResolveInFlight.TryRemove(address, out _);
                }
            });
        }
    }

    private BleDevice PublishDeviceFound(ulong address, string localName, short rssi, bool advertisesMidiService, string source)
    {
        var found = devices.AddOrUpdate(
            address,
            _ => new BleDevice(address, localName, rssi, advertisesMidiService),
            (_, existing) => existing.Update(localName, rssi, advertisesMidiService));

        // Sent for every advertisement, not only the first, and always carries the merged state of
        // the entry.
        Protocol.WriteEvent(new
        {
            type = "deviceFound",
            id = address.ToString("X"),
            name = found.Name,
            hasName = found.HasName,
            rssi = found.Rssi,
            lastSeenUnixMs = found.LastSeenUnixMs,
            advertisesMidiService = found.AdvertisesMidiService,
            unfiltered = currentScanUnfiltered,
            source
        });

        return found;
    }

    private void OnMidiValueChanged(GattCharacteristic unused, GattValueChangedEventArgs args)
    {
        // The payload is copied in full, and the id is null if the connection was torn down in the
        // meantime.
        using var reader = DataReader.FromBuffer(args.CharacteristicValue);
        var bytes = new byte[args.CharacteristicValue.Length];
        reader.ReadBytes(bytes);

        Protocol.WriteEvent(new
        {
            type = "midiData",
            id = connectedAddress?.ToString("X"),
            data = Convert.ToBase64String(bytes)
        });
    }

    private async Task ExpiryLoopAsync()
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                // Cancelling cts ends this delay with a TaskCanceledException, which breaks the
                // loop below.
                await Task.Delay(1500, cts.Token);
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                foreach (var kv in devices)
                {
                    // With a 1.5 s tick, a device last seen at t=0 is dropped on the first tick
                    // after 8 s, so at roughly 8 to 9.5 s.
                    if (now - kv.Value.LastSeenUnixMs > 8000)
                    {
                        // The connected device is kept, since scanning is stopped during a
                        // connection and its entry would no longer be refreshed.
                        if (connectedAddress.HasValue && kv.Key == connectedAddress.Value)
                        {
                            continue;
                        }

                        // TryRemove succeeds for only one remover, so deviceLost is emitted at
                        // most once per entry.
                        if (devices.TryRemove(kv.Key, out var removed))
                        {
                            Protocol.WriteEvent(new { type = "deviceLost", id = removed.Address.ToString("X"), name = removed.Name });
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other error is reported, and the loop continues with the next tick.
                Protocol.WriteEvent(new { type = "error", message = ex.Message });
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the expiry loop at its next delay before the watcher and
        // connection are released.
        cts.Cancel();
        try { watcher.Stop(); } catch { }
        try { watcher.Received -= OnAdvertisementReceived; } catch { }
        // Waits synchronously for the connection teardown so it finishes before cts is disposed.
        try { DisconnectAsync().GetAwaiter().GetResult(); } catch { }
        try { cts.Dispose(); } catch { }
    }
}
