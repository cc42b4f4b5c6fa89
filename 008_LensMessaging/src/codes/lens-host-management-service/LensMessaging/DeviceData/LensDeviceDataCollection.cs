/*
 * Keeps an in-memory model of one application, an optional host PC, directly attached devices,
 * their peripherals and the devices attached to those peripherals, and turns it into full state
 * snapshots and one-at-a-time update messages. Callers first supply the proxy agent, the
 * application, the device list and, for a room system, the host PC; after that the Ready event is
 * set and reads stop throwing. Every device change writes a node into allDevices and records its
 * update type in two maps: updates is a pending queue drained by NextDeviceInfoUpdate, and
 * mostRecentUpdate keeps the last type per device for Reset and for pruning removed devices.
 * Disconnects cascade from a device to its peripherals and from a peripheral to its attached
 * devices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Destructurama.Attributed;
using LensControlService.Events;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensMessaging.DeviceData;

internal sealed class LensDeviceDataCollection : ILensDeviceDataCollection
{
    /// <summary>
    /// Set by CheckReadiness once all required pieces are present; nothing in this class resets it,
    /// so it stays set after Reset even though reads throw again until the pieces are re-added.
    /// </summary>
    public ManualResetEventSlim Ready { get; } = new ManualResetEventSlim();

    /// <summary>
    /// Set by the first AddEnumeratedDevices call, which makes every later call return early; Reset
    /// does not clear it.
    /// </summary>
    private bool deviceListReceived = false;
    /// <summary>
    /// When true, CheckReadiness also requires a host PC, and snapshots and update messages for
    /// Device nodes gain a connection to the host PC.
    /// </summary>
    private bool isRoomSystem = false;

    /// <summary>
    /// Holds Device, Peripheral and PeripheralAttached nodes under one case-insensitive key space,
    /// so a peripheral and a device with the same id overwrite each other.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceNode> allDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike updates, this map is not drained when a message is produced: Reset requeues from it,
    /// and CalculateDeviceInfoState uses its REMOVED entries to prune allDevices.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> mostRecentUpdate = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pending queue with at most one entry per device: a newer update overwrites the older type,
    /// so ADDED followed by CHANGED before a drain sends a single CHANGED message.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> updates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the default ordinal, case-sensitive comparer; AddParent lowercases both ids, so
    /// UpdateDevice finds a parent's children only when the incoming device id is lowercase.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<string>> parentToChildren = new();

    /// <summary>
    /// Empty id or version keeps CheckReadiness false; the name itself is not checked but is copied
    /// into every message.
    /// </summary>
    private string proxyAgentId = "";
    private string proxyAgentVersion = "";
    private string proxyAgent = "";

    /// <summary>
    /// Stored with its id lowercased and its collections emptied; connections and proxy fields are
    /// filled in when a snapshot is built.
    /// </summary>
    private LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData? application = null;
    private LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData? hostPc = null;
    /// <summary>
    /// Null when no user subject is known; otherwise the application's only connection.
    /// </summary>
    private LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection? userConnection = null;

    /// <summary>
    /// Each read rebuilds the whole list, throws while not ready, and as a side effect drops
    /// devices whose last update was REMOVED.
    /// </summary>
    public List<LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData> DeviceInfoStateData
        => CalculateDeviceInfoState();

    /// <summary>
    /// Each read dequeues at most one pending update and returns null once the queue is empty.
    /// </summary>
    public LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoUpdateData? NextDeviceInfoUpdate
    {
        get
        {
            ThrowIfNotReady();
            return CalculateNextDeviceInfoUpdate();
        }
    }

    public LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData? GetDevice(string deviceId)
    {
        // Only Device nodes are returned; a known peripheral or peripheral-attached id yields null
        // just like an unknown id.
        if (allDevices.TryGetValue(deviceId, out var node) &&
            node.Type == DeviceNodeType.Device)
            return node.Data;
        return null;
    }

    public IEnumerable<LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData> GetApplicationAndConnectedDevices()
    {
        // Returns the stored data of every node type unchanged, without proxy fields or generated
        // application and host PC connections, with the application appended last; the host PC is
        // not included.
        List<LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData> updatedConnectedDevices = allDevices.Values.Select(node => node.Data).ToList();
        if (application != null)
            updatedConnectedDevices.Add(application);
        return updatedConnectedDevices;
    }

    /// <summary>
    /// Clears the identity so readiness fails until the proxy agent, application and host PC are
    /// added again. Disconnected devices are dropped from all three maps, while connected ones keep
    /// their node and get their last update type queued again so the next drain resends them.
    /// parentToChildren, userConnection, isRoomSystem and deviceListReceived are left untouched.
    /// </summary>
    public void Reset()
    {
        proxyAgent = "";
        proxyAgentId = "";
        proxyAgentVersion = "";
        application = null;
        hostPc = null;

        List<string> disconnectedDevices = new();
        foreach (var kvp in allDevices)
        {
            var deviceId = kvp.Key;
            var node = kvp.Value;
            if (!node.Data.Connected)
            {
                // Removal from allDevices and updates happens in the second loop below, after the
                // scan is complete.
                disconnectedDevices.Add(deviceId);
                mostRecentUpdate.TryRemove(deviceId, out _);
                continue;
            }
            // A connected device that has never had an update scheduled, such as one known only
            // from enumeration, is not requeued.
            if (mostRecentUpdate.TryGetValue(deviceId, out string? mostRecentUpdateValue))
            {
                updates[deviceId] = mostRecentUpdateValue;
            }
        }

        foreach (var deviceId in disconnectedDevices)
        {
            allDevices.TryRemove(deviceId, out _);
            updates.TryRemove(deviceId, out _);
        }
    }

    /// <summary>
    /// CheckReadiness is not called here, so this should come before the Add calls; once Ready is
    /// set, marking a room system later does not unset it, although reads will throw again until a
    /// host PC is added.
    /// </summary>
    public void SetAsRoomSystem()
    {
        isRoomSystem = true;
    }

    public void AddProxyAgent(string name, string id, string version)
    {
        proxyAgent = name;
        // Lowercased so the id matches the form used for the application and host PC ids.
        proxyAgentId = id.ToLower();
        proxyAgentVersion = version;
        CheckReadiness();
    }

    public void AddApplication(LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData applicationData)
    {
        // Connected is forced to true and the collections are reset; CalculateApplicationData
        // later supplies the user connection and proxy fields.
        application = applicationData with
        {
            DeviceId = applicationData.DeviceId.ToLower(),
            Capabilities = new List<string>(),
            Connections = new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection>(),
            DeviceSpecificInfo = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceSpecificInfo(),
            Connected = true,
        };
        CheckReadiness();
    }

    public void AddHostPc(LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData hostPcData)
    {
        // Same normalisation as the application, but DeviceSpecificInfo is kept and copied into
        // snapshots by CalculateHostPcData.
        hostPc = hostPcData with
        {
            DeviceId = hostPcData.DeviceId.ToLower(),
            Capabilities = new List<string>(),
            Connections = new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection>(),
            Connected = true,
        };
        CheckReadiness();
    }

    public void AddUserInfo(string? subject, string? mail, string? userName, string? fullName)
    {
        // A null or empty subject clears any previously stored user connection instead of leaving
        // it in place.
        if (string.IsNullOrEmpty(subject))
        {
            userConnection = null;
            return;
        }

        // From is left unset here; CalculateApplicationConnections fills it with the application
        // id when a snapshot is built.
        userConnection = new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection
        {
            Connected = true,
            To = subject,
            Mail = mail,
            FullName = fullName,
            UserName = userName,
            Protocol = "auth",
            TargetEntityType = "user",
            Stats = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceConnectionStats { Type = "auth" }
        };
    }

    /// <summary>
    /// Stores the device as a Device node, queues the given update type, and when the result is
    /// disconnected marks its peripherals and their attached devices disconnected with the same
    /// update type.
    /// </summary>
    public void UpdateDevice(LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData device, string updateType)
    {
        // Use existing DFU status from the device event, falling back to cached data when the
        // device event doesn't carry DFU info (e.g. state-change events that omit UpdateAvailable/UpdateVersion).
        bool preservedIsUpdateAvailable = device.IsUpdateAvailable;
        string? preservedUpdateVersion  = device.UpdateVersion;
        // The fallback applies only when the incoming version is empty, and then both the flag and
        // the version come from the cached node: an event with false and no version over a cache
        // holding true and "2.1" is stored as true and "2.1". With no cached node, the event's
        // values are kept.
        if (string.IsNullOrEmpty(preservedUpdateVersion) &&
            allDevices.TryGetValue(device.DeviceId, out var cachedNode))
        {
            preservedIsUpdateAvailable = cachedNode.Data.IsUpdateAvailable;
            preservedUpdateVersion     = cachedNode.Data.UpdateVersion;
        }

        // Connected stays true when the event says so; otherwise the update type decides: ADDED
        // forces true, CHANGED is true unless State is Offline, and any other type gives false. A
        // CHANGED event with Connected false and State Online is therefore stored as connected.
        var d = device with
        {
            Capabilities = new List<string>(),
            Connections = device.Connections,
            IsUpdateAvailable = preservedIsUpdateAvailable,
            UpdateVersion = preservedUpdateVersion,
            Connected = device.Connected
                ? true
                : updateType switch
                {
                    "ADDED" => true,
                    "CHANGED" => device.State != DeviceState.Offline,
                    _ => false
                }
        };

        // Each child registered via AddParent gets an adapter connection from this device; because
        // Connections is the incoming record's own list, the entries are also added to that list,
        // and a child already present as a connection target (exact, case-sensitive match) is not
        // added twice.
        if (parentToChildren.TryGetValue(device.DeviceId, out var children))
        {
            foreach (var childId in children)
            {
                var childParentConnection = new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection
                {
                    Connected = d.Connected,
                    From = device.DeviceId,
                    To = childId,
                    TargetEntityType = "device",
                    Type = "adapter"
                };

                if (!d.Connections.Any(c => c.To == childParentConnection.To))
                {
                    d.Connections.Add(childParentConnection);
                }
            }
        }

        // The node is stored and queued before the cascade, which only looks for peripherals whose
        // connection points at this device id.
        ScheduleDeviceUpdate(d, updateType);
        if (!d.Connected)
        {
            CascadeDisconnectToPeripherals(device.DeviceId, updateType);
        }
    }

    public void UpdatePeripheral(LensControlService.ValnenexDeviceApi.DeviceAttachedPeripheral device, string parentDeviceId, bool isRemoved)
    {
        // The MAC address is preferred as id, falling back to the serial number; with neither, the
        // event is ignored.
        string deviceId = string.IsNullOrEmpty(device.DeviceInfo.MacAddress)
            ? device.DeviceInfo.SerialNumber
            : device.DeviceInfo.MacAddress;

        if (string.IsNullOrEmpty(deviceId))
        {
            return;
        }

        // A peripheral reporting its parent's own id is ignored so the Device node is not
        // overwritten with a Peripheral node.
        if (deviceId.Equals(parentDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Connection names other than the two listed become "Unknown".
        string protocol = device.Connection switch
        {
            "IP LLN" => "IP",
            "A2B" => "A2B",
            _ => "Unknown"
        };

        // Status must equal "connected" exactly. The type is REMOVED for a removal, ADDED only for
        // a connected peripheral not yet in allDevices, else CHANGED; an unknown peripheral
        // reporting "disconnected" is thus sent as CHANGED.
        bool connected = device.Status == "connected" && !isRemoved;
        string updateType = "CHANGED";
        if (isRemoved)
        {
            updateType = "REMOVED";
        }
        else if (connected && !allDevices.ContainsKey(deviceId))
        {
            updateType = "ADDED";
        }

        // The node is rebuilt from the event each time, so earlier DFU data for this peripheral is
        // not carried over. A removed peripheral gets no connections, so a later cascade from its
        // parent cannot find it.
        var d = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData
        {
            DeviceType = device.DeviceType,
            DeviceId = deviceId,
            ProductName = device.DeviceInfo.ProductName,
            DeviceName = device.DeviceInfo.SystemName,
            SoftwareVersion = device.DeviceInfo.SoftwareVersion,
            DeviceSpecificInfo = new DeviceSpecificInfo
            {
                MacAddress = device.DeviceInfo.MacAddress,
                GenesSerialNumber = device.DeviceInfo.SerialNumber,
                ComponentVersions = new ComponentVersions()
            },
            ConnectionTypeToHostPc = protocol,
            State = connected ? DeviceState.Online : DeviceState.Offline,
            Connected = connected,
            Connections = isRemoved ? new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection>()
                : [
                    new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection
                    {
                        Connected = connected,
                        From = deviceId,
                        To = parentDeviceId,
                        Protocol = protocol,
                        TargetEntityType = "device",
                        Stats = new DeviceConnectionStats()
                    }
                ]
        };

        // Store peripheral node
        allDevices[deviceId] = new DeviceNode(d, DeviceNodeType.Peripheral, parentDeviceId);
        // Removed peripherals are still stored and queued here; the next snapshot drops them from
        // allDevices because their last update is REMOVED.
        ScheduleUpdate(deviceId, updateType);

        // Process attached devices
        if (connected)
        {
            // Attached devices share the peripheral's update type and are stored with the
            // peripheral as parent.
            var attachedDevices = GetPeripheralAttachedDevices(device, deviceId, connected);
            foreach (var attached in attachedDevices)
            {
                allDevices[attached.DeviceId] = new DeviceNode(attached, DeviceNodeType.PeripheralAttached, deviceId);
                ScheduleUpdate(attached.DeviceId, updateType);
            }
        }
        else
        {
            // When the peripheral is not connected, its attached devices are marked disconnected;
            // for a removal they receive REMOVED and are pruned by the next snapshot.
            CascadeDisconnectToPeripheralAttached(deviceId, updateType);
        }
    }

    /// <summary>
    /// Returns an empty list when the peripheral reports no connected devices; entries without a
    /// serial number are skipped, and the serial number becomes the device id.
    /// </summary>
    private List<LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData> GetPeripheralAttachedDevices(DeviceAttachedPeripheral device, string deviceId, bool connected)
    {
        List<LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData> attachedDevices = new();
        if (device.DeviceInfo.ConnectedDevices == null) return attachedDevices;

        foreach (var connectedDevice in device.DeviceInfo.ConnectedDevices)
        {
            if (!string.IsNullOrEmpty(connectedDevice.SerialNumber))
            {
                var attachedDevice = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData
                {
                    DeviceType = connectedDevice.DeviceType,
                    DeviceId = connectedDevice.SerialNumber,
                    ProductName = connectedDevice.ProductName,
                    DeviceName = connectedDevice.SystemName,
                    SoftwareVersion = connectedDevice.SoftwareVersion,
                    State = connected ? DeviceState.Online : DeviceState.Offline,
                    Connected = connected,
                    DeviceSpecificInfo = new DeviceSpecificInfo
                    {
                        GenesSerialNumber = connectedDevice.SerialNumber,
                        ComponentVersions = new ComponentVersions()
                    },
                    Connections = 
                    [
                        new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection
                        {
                            Connected = connected,
                            From = connectedDevice.SerialNumber,
                            To = deviceId,
                            Protocol = connectedDevice.ConnectionType,
                            TargetEntityType = "device",
                            Stats = new DeviceConnectionStats()
                        }
                    ]
                };
                attachedDevices.Add(attachedDevice);
            }
        }
        return attachedDevices;
    }

    /// <summary>
    /// Only connected Device nodes accept DFU data; anything else returns false and stores nothing.
    /// The update is queued as CHANGED directly, so adapter connections and disconnect cascades
    /// from UpdateDevice are not applied.
    /// </summary>
    public bool TryUpdateConnectedDeviceDfuInformation(string deviceId, bool isUpdateAvailable, string updateVersion)
    {
        if (!allDevices.TryGetValue(deviceId, out var node) ||
            node.Type != DeviceNodeType.Device ||
            !node.Data.Connected)
            return false;

        var resolvedNode = node.Data with
        {
            IsUpdateAvailable = isUpdateAvailable,
            UpdateVersion = updateVersion
        };

        ScheduleDeviceUpdate(resolvedNode, "CHANGED");
        return true;
    }

    /// <summary>
    /// Always stores a Device node without a parent id, replacing whatever node type was held under
    /// that id.
    /// </summary>
    private void ScheduleDeviceUpdate(LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData device, string updateType)
    {
        allDevices[device.DeviceId] = new DeviceNode(device, DeviceNodeType.Device);
        ScheduleUpdate(device.DeviceId, updateType);
    }

    /// <summary>
    /// Only the first call takes effect. Devices are stored without queueing updates, so they
    /// appear in snapshots but produce no update message until a later event touches them;
    /// Connected comes from the enumeration's Attached flag.
    /// </summary>
    public void AddEnumeratedDevices(DevicesEnumerated devicesEnumerated)
    {
        if (deviceListReceived)
            return;

        foreach (var device in devicesEnumerated.DevicesProperties)
        {
            var d = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData
            {
                HardwareModel = "",
                DeviceType = "",
                DeviceId = device.LensDeviceId,
                ProductId = device.LensProductId,
                ProductName = device.ProductName,
                DeviceName = device.ProductName,
                Manufacturer = device.ManufacturerName,
                VendorId = device.Vid,
                SoftwareVersion = device.FirmwareVersion,
                DeviceSpecificInfo = new DeviceSpecificInfo
                {
                    BuildCode = device.BuildCode,
                    ComponentVersions = new ComponentVersions
                    {
                        Base = device.FirmwareComponents.Base,
                        Bluetooth = device.FirmwareComponents.Bluetooth,
                        Headset = device.FirmwareComponents.Headset,
                        Pic = device.FirmwareComponents.Pic,
                        Tuning = device.FirmwareComponents.Tuning,
                        Usb = device.FirmwareComponents.Usb
                    },
                    GenesSerialNumber = device.SerialNumber,
                    HeadsetType = "0",
                    ModelId = device.Pid,
                    TattooSerialNumber = device.TattooSerialNumber,
                    Type = "",
                    VersionHash = "",
                    MacAddress = device.MacAddress
                },
                Capabilities = new List<string>(),
                Connections = new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection>(),
                Connected = device.Attached
            };
            allDevices[d.DeviceId] = new DeviceNode(d, DeviceNodeType.Device);
        }

        deviceListReceived = true;
        CheckReadiness();
    }

    /// <summary>
    /// Guards both read paths; CheckReadiness also sets Ready as a side effect when it passes.
    /// </summary>
    private void ThrowIfNotReady()
    {
        if (!CheckReadiness())
            throw new InvalidOperationException("Collection is not ready yet!");
    }

    private bool CheckReadiness()
    {
        // Whitespace-only id or version counts as missing; the proxy agent name and user
        // information are not required.
        var isReady = !string.IsNullOrWhiteSpace(proxyAgentId) &&
                      !string.IsNullOrWhiteSpace(proxyAgentVersion) &&
                      application != null &&
                      deviceListReceived;

        if (isRoomSystem)
            isReady &= hostPc != null;

        if (isReady)
            Ready.Set();
        return isReady;
    }

    /// <summary>
    /// Output order is the application, then the host PC for a room system, then every node.
    /// REMOVED entries stay in mostRecentUpdate, so a removed id keeps being pruned until a newer
    /// update is recorded for it.
    /// </summary>
    private List<LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData> CalculateDeviceInfoState()
    {
        ThrowIfNotReady();

        var updatedConnectedDevices = new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData>();

        var appData = CalculateApplicationData();
        if (appData != null)
            updatedConnectedDevices.Add(appData);

        if (isRoomSystem)
        {
            var hostData = CalculateHostPcData();
            if (hostData != null)
                updatedConnectedDevices.Add(hostData);
        }

        // Process removals before calculating state
        var removedDevices = mostRecentUpdate.Where(kvp => kvp.Value == "REMOVED").ToList();
        foreach (var (deviceId, _) in removedDevices)
        {
            allDevices.TryRemove(deviceId, out _);
        }

        // Add all devices in allDevices and update with new data
        updatedConnectedDevices.AddRange(allDevices.Values.Select(ApplyMetadataAndConnections));

        return updatedConnectedDevices;
    }

    private LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoUpdateData? CalculateNextDeviceInfoUpdate()
    {
        // Find next update, removing it from the updates map.
        var deviceId = updates.Keys.FirstOrDefault();
        // Dictionary order is not defined, so the next update is an arbitrary pending device; if
        // another thread removed the key first, null is returned.
        if (deviceId == null || !updates.TryRemove(deviceId, out var updateType))
            return null;

        // Find the device data to send.
        if (!allDevices.TryGetValue(deviceId, out var deviceNode))
            return null;

        var deviceData = deviceNode.Data;

        // Calculate connections array
        var connections = new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection>(deviceData.Connections)
        {
            CreateApplicationConnection(deviceData.DeviceId, deviceData.Connected)
        };

        if (isRoomSystem && deviceNode.Type == DeviceNodeType.Device)
        {
            connections.Add(CreateHostPcConnection(deviceData.DeviceId, deviceData.Connected, deviceData.ConnectionTypeToHostPc));
        }

        // Capabilities are always sent empty; DeviceSpecificInfo is passed as a new instance built
        // from the stored one, or null when the device has none.
        var updateData = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoUpdateData
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            DeviceId = deviceData.DeviceId,
            VendorId = deviceData.VendorId,
            DeviceType = deviceData.DeviceType,
            Manufacturer = deviceData.Manufacturer,
            ProductId = deviceData.ProductId,
            ProductName = deviceData.ProductName,
            DeviceName = deviceData.DeviceName,
            SoftwareVersion = deviceData.SoftwareVersion,
            IsUpdateAvailable = deviceData.IsUpdateAvailable,
            UpdateVersion = deviceData.UpdateVersion,
            UpdateType = updateType,
            Capabilities = [],
            Connected = deviceData.Connected,
            Connections = connections,
            DeviceSpecificInfo = deviceData.DeviceSpecificInfo != null
                ? new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceSpecificInfo(deviceData.DeviceSpecificInfo)
                : null
        };

        return updateData;
    }

    private LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData? CalculateApplicationData()
    {
        // Returns null before AddApplication, in which case the snapshot has no application entry;
        // readiness normally prevents this.
        if (application == null)
            return null;

        // The application's only possible connection is the user connection; its device-specific
        // info is always sent as null.
        var appData = application with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = CalculateApplicationConnections(),
            DeviceSpecificInfo = null,
            Capabilities = []
        };
        return appData;
    }

    private LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData? CalculateHostPcData()
    {
        if (hostPc == null)
            return null;

        // The host PC always reports one connected link to the application, whatever the devices'
        // states.
        var hostPcData = hostPc with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections =
            [
                new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection
                {
                    Connected = true,
                    From = hostPc?.DeviceId,
                    To = application?.DeviceId,
                    TargetEntityType = "application"
                }
            ],
            DeviceSpecificInfo = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceSpecificInfo(hostPc?.DeviceSpecificInfo),
            Capabilities = []
        };
        return hostPcData;
    }

    private List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection> CalculateApplicationConnections()
    {
        var connections = new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection>();
        if (userConnection != null)
        {
            // The user connection gets the current application id as its source each time, so a
            // later AddApplication is reflected without re-adding the user.
            var connection = userConnection with { From = application?.DeviceId, Stats = userConnection.Stats };
            connections.Add(connection);
        }
        return connections;
    }

    /// <summary>
    /// Reads the software version and IPv4 address from the settings by name, case-insensitively,
    /// falling back to cached values when a setting is missing or blank. Nothing is sent for an
    /// empty list, an unknown or non-Device id, or when both values are unchanged; otherwise the
    /// data goes through UpdateDevice as CHANGED, keeping DFU data. Example: version "1.2" against
    /// cached "1.1" with the same IP queues a CHANGED with "1.2".
    /// </summary>
    public void SendDeviceInfoUpdateMessageWithUpdatedSettings(DeviceSettingsRead settingList, string lensDeviceId)
    {
        if (!settingList.Settings.Any())
        {
            return;
        }

        var existingDeviceData = GetDevice(lensDeviceId);
        if (existingDeviceData == null)
        {
            return;
        }

        string updatedDeviceVersion = GetSettingStringValue(settingList, "Device Info Version SW")!;
        string updatedIpAddress = GetSettingStringValue(settingList, Utilities.DeviceStructures.DevicePropertyNames.Ipv4AddrPropName)!;

        updatedDeviceVersion = string.IsNullOrWhiteSpace(updatedDeviceVersion) ? existingDeviceData.SoftwareVersion! : updatedDeviceVersion;
        updatedIpAddress = string.IsNullOrWhiteSpace(updatedIpAddress) ? existingDeviceData.DeviceSpecificInfo?.Ipv4Address! : updatedIpAddress;
        if (existingDeviceData.SoftwareVersion == updatedDeviceVersion && existingDeviceData.DeviceSpecificInfo?.Ipv4Address == updatedIpAddress)
        {
            return;
        }

        var updatedData = existingDeviceData with { SoftwareVersion = string.IsNullOrWhiteSpace(updatedDeviceVersion) ? existingDeviceData.SoftwareVersion : updatedDeviceVersion };

        // DeviceSpecificInfo is replaced after the with expression; when the device has none it
        // stays null and the new IP address is not stored.
        updatedData.DeviceSpecificInfo = existingDeviceData.DeviceSpecificInfo is not null
            ? existingDeviceData.DeviceSpecificInfo with
            {
                Ipv4Address = string.IsNullOrWhiteSpace(updatedIpAddress) ? existingDeviceData.DeviceSpecificInfo.Ipv4Address : updatedIpAddress
            }
            : null;

        UpdateDevice(updatedData, "CHANGED");
    }

    private static string? GetSettingStringValue(DeviceSettingsRead settingsList, string prop)
    {
        // Returns the first setting whose name matches, or null when none does or its string value
        // is null.
        return settingsList.Settings.FirstOrDefault(s => string.Equals(s.Name, prop, StringComparison.InvariantCultureIgnoreCase))?.ValueString;
    }

    /// <summary>
    /// Going offline marks every Device node disconnected and Offline, which also cascades to its
    /// peripherals. Going online skips devices with no connected connection, including those with
    /// no connections at all, and turns an Offline state into Online while keeping any other state;
    /// the node type filter leaves peripherals alone.
    /// </summary>
    public void ChangeConnectionState(bool connected)
    {
        foreach (var node in allDevices.Values.Where(n => n.Type == DeviceNodeType.Device))
        {
            var device = node.Data;
            if (connected && !device.Connections.Any(c => c.Connected))
            {
                continue;
            }

            // Through UpdateDevice, a CHANGED with Connected false and State Offline stays
            // disconnected, while the online path yields a non-Offline state and stays connected.
            UpdateDevice(device with { Connected = connected, State = connected ? (device.State == DeviceState.Offline ? DeviceState.Online : device.State) : DeviceState.Offline }, "CHANGED");
        }
    }

    public void AddParent(string childDeviceId, string parentDeviceId)
    {
        // Ids are lowercased because parentToChildren compares keys and children case-sensitively.
        childDeviceId = childDeviceId.ToLower();
        parentDeviceId = parentDeviceId.ToLower();

        var childBag = parentToChildren.GetOrAdd(parentDeviceId, _ => new ConcurrentBag<string>());
        // Duplicate registrations of the same child are ignored.
        if (!childBag.Contains(childDeviceId))
        {
            childBag.Add(childDeviceId);
        }
    }

    /// <summary>
    /// Removes the child/parent relationship for the specified device.
    /// </summary>
    /// <remarks>This method updates the internal state to remove any parent/child mapping where the child
    /// device is referenced. If the device is not found as a child in any parent, no changes are made.</remarks>
    /// <param name="childDeviceId">The unique identifier of the child device whose parent mapping is removed.</param>
    public void RemoveParent(string childDeviceId)
    {
        // The child id is compared as given, case-sensitively, while AddParent stored it
        // lowercased, so a match requires a lowercase id. Matching bags are replaced by filtered
        // copies and the parent key stays even when its bag becomes empty.
        foreach (var parent in parentToChildren.Keys)
        {
            if (parentToChildren.TryGetValue(parent, out var children) && children.Contains(childDeviceId))
            {
                var updated = new ConcurrentBag<string>(children.Where(c => c != childDeviceId));
                parentToChildren[parent] = updated;
            }
        }
    }

    private Connection CreateApplicationConnection(string fromDeviceId, bool connected)
    {
        // To is the current application id, or null before AddApplication; Connected mirrors the
        // device's own state.
        return new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection
        {
            Connected = connected,
            From = fromDeviceId,
            To = application?.DeviceId,
            TargetEntityType = "application",
            Stats = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceConnectionStats()
        };
    }

    private Connection CreateHostPcConnection(string fromDeviceId, bool connected, string protocol)
    {
        // The device's ConnectionTypeToHostPc is used both as the protocol and as the stats type.
        return new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection
        {
            Connected = connected,
            From = fromDeviceId,
            To = hostPc?.DeviceId,
            TargetEntityType = "device",
            Protocol = protocol,
            Stats = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceConnectionStats
            {
                Type = protocol
            }
        };
    }

    private void ScheduleUpdate(string deviceId, string updateType)
    {
        // Both maps are written together so the pending queue and the last-known type agree until
        // the queue is drained.
        updates[deviceId] = updateType;
        mostRecentUpdate[deviceId] = updateType;
    }

    /// <summary>
    /// Peripherals are matched by any connection whose target is the parent id, case-insensitively,
    /// rather than by the parent id stored in the node.
    /// </summary>
    private void CascadeDisconnectToPeripherals(string parentDeviceId, string updateType)
    {
        // Find all peripherals that belong to this parent, and update
        var peripherals = allDevices.Values
            .Where(node => node.Type == DeviceNodeType.Peripheral &&
                   node.Data.Connections.Any(c => c.To.Equals(parentDeviceId, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        foreach (var node in peripherals)
        {
            var d = node.Data;

            // All existing connections are replaced by one disconnected link to the parent that
            // keeps the protocol of the old link, or null when none matched.
            var peripherialDisconnected = d with
            {
                Connected = false,
                Connections = [
                    new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection {
                        Connected = false,
                        From = d.DeviceId,
                        To = parentDeviceId,
                        Protocol = d.Connections.FirstOrDefault(c => c.To.Equals(parentDeviceId, StringComparison.OrdinalIgnoreCase))?.Protocol,
                        TargetEntityType = "device",
                        Stats = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceConnectionStats()
                    }
                ],
            };

            // The node is stored and queued before its attached devices are processed, and the
            // parent's update type, including REMOVED, is passed down.
            allDevices[d.DeviceId] = new DeviceNode(peripherialDisconnected, DeviceNodeType.Peripheral, parentDeviceId);
            ScheduleUpdate(d.DeviceId, updateType);

            // Also disconnect all attached devices for this peripheral
            CascadeDisconnectToPeripheralAttached(d.DeviceId, updateType);
        }
    }

    private void CascadeDisconnectToPeripheralAttached(string peripheralDeviceId, string updateType)
    {
        // Find all attached devices that belong to this peripheral
        var attachedDevices = allDevices.Values
            .Where(node => node.Type == DeviceNodeType.PeripheralAttached &&
                   node.Data.Connections.Any(c => c.To.Equals(peripheralDeviceId, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        foreach (var node in attachedDevices)
        {
            var d = node.Data;

            // Same replacement as for peripherals: one disconnected link to the peripheral,
            // keeping the old link's protocol.
            var attachedDeviceDisconnected = d with
            {
                Connected = false,
                Connections = [
                    new LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection {
                        Connected = false,
                        From = d.DeviceId,
                        To = peripheralDeviceId,
                        Protocol = d.Connections.FirstOrDefault(c => c.To.Equals(peripheralDeviceId, StringComparison.OrdinalIgnoreCase))?.Protocol,
                        TargetEntityType = "device",
                        Stats = new LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceConnectionStats()
                    }
                ],

            };

            // Stored with the peripheral as parent and queued with the peripheral's update type.
            allDevices[d.DeviceId] = new DeviceNode(attachedDeviceDisconnected, DeviceNodeType.PeripheralAttached, peripheralDeviceId);
            ScheduleUpdate(d.DeviceId, updateType);
        }
    }

    /// <summary>
    /// Produces the snapshot form of a node without changing the stored node: stored connections
    /// plus an application connection, plus a host PC connection only for Device nodes in a room
    /// system, and the current proxy fields.
    /// </summary>
    private LensControlService.CloudConnectivity.LensMessaging.DataModel.DeviceInfoStateEntityData ApplyMetadataAndConnections(DeviceNode node)
    {
        var deviceData = node.Data;

        // Build final connections array
        var connections = new List<LensControlService.CloudConnectivity.LensMessaging.DataModel.Connection>(deviceData.Connections)
        {
            CreateApplicationConnection(deviceData.DeviceId, deviceData.Connected)
        };

        // Add host PC connection if in room system and this is a directly connected device
        if (isRoomSystem && node.Type == DeviceNodeType.Device)
        {
            connections.Add(CreateHostPcConnection(deviceData.DeviceId, deviceData.Connected, deviceData.ConnectionTypeToHostPc));
        }

        var result = deviceData with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = connections
        };

        return result;
    }
}
