using System.Runtime.InteropServices;
using FirmwareUpdater.Bootloader;
using FirmwareUpdater.Dfu;
using FirmwareUpdater.Hid;
using static FirmwareUpdater.Hid.NativeMethods;
using static FirmwareUpdater.Dfu.WinUsbNative;

namespace FirmwareUpdater.Targets;

/// <summary>
/// Finds every bootloader that currently appears on the USB bus: HID bootloaders through SetupDi,
/// and known DFU bootloaders through the device manager's list of present USB instances.
/// </summary>
public static class DeviceScanner
{
    /// <summary>
    /// When true, Find adds at most one simulated endpoint after the real ones. A simulated DFU
    /// profile, when set, takes precedence over the simulated HID bootloader.
    /// </summary>
    public static bool IncludeSimulated { get; set; }

    /// <summary>
    /// The list holds HID bootloaders first, then DFU parts, then the simulated one. It is empty
    /// when nothing is present, and it is also empty for a path whose scan threw.
    /// </summary>
    public static List<DeviceEndpoint> Find()
    {
        var found = new List<DeviceEndpoint>();
        // One path failing must not hide the other. A bootloader that enumerated as HID but whose
        // USB stack cannot be read through this user account is still a bootloader to update.
        try { FindHid(found); } catch (Exception) { }
        try { FindDfu(found); } catch (Exception) { }

        if (IncludeSimulated)
        {
            // The simulated profile decides which bootloader the tool pretends to talk to.
            var simulated = SimulatedDfu.Profile;
            if (simulated is not null)
            {
                if (SimulatedDfu.IsPresent)
                {
                    // Only an exact APM32 vendor ID gets the APM32 title; any other profile is
                    // shown as STM32.
                    var title = simulated.VendorId == KnownDfuBootloaders.Apm32.VendorId ? KnownDfuBootloaders.Apm32.Title : KnownDfuBootloaders.Stm32.Title;
                    // After the simulated driver install, the same part comes back as a Dfu
                    // endpoint, as a real part does once WinUSB is bound.
                    found.Add(simulated.NoDriver && !SimulatedDfu.DriverInstalled
                        ? new DeviceEndpoint(EndpointKind.DfuNoDriver, "sim:dfu-bootloader:nodriver", true, title, KnownDfuBootloaders.Stm32.HardwareId)
                        : new DeviceEndpoint(EndpointKind.Dfu, SimulatedDfuPath, true, title));
                }
            }
            else if (SimulatedBootloader.IsPresent)
                found.Add(new DeviceEndpoint(EndpointKind.Hid, SimulatedHidPath, true, "HID bootloader"));
        }

        return found;
    }

    /// <summary>
    /// Only Hid and Dfu can be opened. A DfuNoDriver endpoint must get its driver and be found
    /// again by a new scan first.
    /// </summary>
    public static ITarget Open(DeviceEndpoint endpoint) => endpoint.Kind switch
    {
        EndpointKind.Hid => HidTarget.Open(endpoint),
        EndpointKind.Dfu => DfuTarget.Open(endpoint),
        _ => throw new InvalidOperationException("The device has no USB driver yet."),
    };

    static void FindHid(List<DeviceEndpoint> found)
    {
        // Filtered by the bootloader's VID/PID as it appears in the device path.
        var needle = $"vid_{Protocol.VendorId:x4}&pid_{Protocol.ProductId:x4}";
        // The needle is lowercase, so the path is lowered before matching. Paths may carry VID/PID
        // in either case.
        foreach (var path in EnumerateHidPaths())
            if (path.ToLowerInvariant().Contains(needle))
                found.Add(new DeviceEndpoint(EndpointKind.Hid, path, false, "HID bootloader"));
    }

    static IEnumerable<string> EnumerateHidPaths()
    {
        HidD_GetHidGuid(out var hidGuid);
        var set = SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, 0x12);     // PRESENT | DEVICEINTERFACE
        // Failure can come back as 0 or as INVALID_HANDLE_VALUE (-1). Either way the sequence is
        // simply empty.
        if (set == 0 || set == new IntPtr(-1)) yield break;
        try
        {
            var data = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            // The loop ends when no interface exists at this index. The same data struct is reused
            // for each one.
            for (var index = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hidGuid, index, ref data); index++)
            {
                // This call passes no buffer, so it is expected to fail. It only reports the size
                // the detail struct needs.
                SetupDiGetDeviceInterfaceDetail(set, ref data, IntPtr.Zero, 0, out var requiredSize, IntPtr.Zero);
                if (requiredSize <= 0) continue;
                var detail = Marshal.AllocHGlobal(requiredSize);
                try
                {
                    // cbSize is the fixed struct size, not the buffer size. With any other value
                    // the call is rejected.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6); // cbSize: the struct padded to its alignment
                    if (SetupDiGetDeviceInterfaceDetail(set, ref data, detail, requiredSize, out _, IntPtr.Zero))
                    {
                        // The device path starts right after the 4-byte cbSize field.
                        var path = Marshal.PtrToStringUni(detail + 4);
                        // The yield sits inside try/finally, so the buffer and the info set are
                        // released only when the caller advances or disposes the enumerator.
                        if (!string.IsNullOrEmpty(path)) yield return path!;
                    }
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    public const string SimulatedHidPath = "sim:hid-bootloader";

    public const string SimulatedDfuPath = "sim:dfu-bootloader";

    /// <summary>
    /// Known DFU bootloaders, matched by hardware ID. With WinUSB bound the endpoint gets its
    /// interface path; without it, the instance ID of a part that still needs a driver.
    /// </summary>
    static void FindDfu(List<DeviceEndpoint> found)
    {
        // Only USB instances that are present right now.
        if (CM_Get_Device_ID_List_SizeW(out var size, "USB", 0x101) != 0) return;     // FILTER_ENUMERATOR | FILTER_PRESENT
        // The size is in characters and includes the extra null that ends the list.
        var buffer = new char[size];
        if (CM_Get_Device_ID_ListW("USB", buffer, size, 0x101) != 0) return;
        foreach (var instanceId in WinUsbNative.MultiString(buffer))
        {
            // Requiring the trailing backslash matches the whole hardware ID, so a longer ID that
            // merely starts with it does not count.
            var vendor = KnownDfuBootloaders.All.FirstOrDefault(k =>
                instanceId.StartsWith(k.HardwareId + "\\", StringComparison.OrdinalIgnoreCase));
            // Unknown devices, and devices whose node cannot be located, are skipped without a
            // trace.
            if (vendor is null || CM_Locate_DevNodeW(out var devInst, instanceId, 0) != 0) continue;
            var service = RegistryString(devInst, 5);     // CM_DRP_SERVICE
            // A part on any service other than WinUSB, or on WinUSB with no interface path, is
            // reported as DfuNoDriver.
            var path = service.Equals("WinUSB", StringComparison.OrdinalIgnoreCase)
                ? InterfacePath(devInst, instanceId) : null;
            found.Add(path is not null
                ? new DeviceEndpoint(EndpointKind.Dfu, path, false, vendor.Title, vendor.HardwareId)
                : new DeviceEndpoint(EndpointKind.DfuNoDriver, instanceId, false, vendor.Title, vendor.HardwareId));
        }
    }

    static string RegistryString(int devInst, int property)
    {
        var length = 0;
        // This call only learns the length in bytes, so its result is ignored.
        CM_Get_DevNode_Registry_PropertyW(devInst, property, out _, null, ref length, 0);
        if (length <= 0) return "";
        var buffer = new byte[length];
        if (CM_Get_DevNode_Registry_PropertyW(devInst, property, out _, buffer, ref length, 0) != 0) return "";
        // The value is UTF-16 with trailing nulls. Every failure gives "", never null, so the
        // caller's Equals is always safe to call.
        return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }

    static string? InterfacePath(int devInst, string instanceId)
    {
        // The interface GUIDs declared in the device's registry key; the first one with an
        // interface path gives the path to open.
        var guids = new List<string>();
        if (CM_Open_DevNode_Key(devInst, 0x20019, 0, 1, out var key, 0) == 0)     // KEY_READ, open existing
            using (var root = Microsoft.Win32.RegistryKey.FromHandle(key))
            {
                // The multi-string value comes first; the single-value GUID is tried after it.
                if (root.GetValue("DeviceInterfaceGUIDs") is string[] guidList) guids.AddRange(guidList);
                if (root.GetValue("DeviceInterfaceGUID") is string guid) guids.Add(guid);
            }
        foreach (var text in guids)
        {
            if (!Guid.TryParse(text, out var guid)) continue;
            // A size of 1 is just the list's terminating null, which means no interface is
            // present.
            if (CM_Get_Device_Interface_List_SizeW(out var listSize, ref guid, instanceId, 0) != 0 || listSize <= 1) continue;
            var buffer = new char[listSize];
            if (CM_Get_Device_Interface_ListW(ref guid, instanceId, buffer, listSize, 0) != 0) continue;
            var path = WinUsbNative.MultiString(buffer).FirstOrDefault();
            if (path is not null) return path;
        }
        return null;
    }
}
