/*
 * Forwards a WPF window's device arrival, removal and device-tree change messages to the Changed
 * event. The constructor hooks the window's message loop and registers the window for interface
 * notifications from all interface classes. The hook then reads each broadcast header and passes
 * on the interface path when there is one. Dispose removes the hook and the registration.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FirmwareUpdater.Hid;

/// <summary>Tells the window when a HID device appears or goes away (WM_DEVICECHANGE).</summary>
internal sealed class DeviceNotifier : IDisposable
{
    // Message and broadcast codes from the Windows SDK.
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVNODES_CHANGED = 0x0007;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
    private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;

    private readonly HwndSource _source;
    private readonly IntPtr _registration;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public Guid dbcc_classguid;
        public short dbcc_name; // the real field is an array; only the size and offset of the string matter here
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DEV_BROADCAST_DEVICEINTERFACE filter, int flags);
    [DllImport("user32.dll")] private static extern bool UnregisterDeviceNotification(IntPtr handle);

    /// <summary>Raised on every arrival or removal, and once per system-wide device change.</summary>
    public event Action<bool, string?>? Changed;

    public DeviceNotifier(Window window)
    {
        // EnsureHandle creates the native window if it does not exist yet, so the notifier can be
        // built before the window is shown.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle)!;
        _source.AddHook(WndProc);

        var filter = new DEV_BROADCAST_DEVICEINTERFACE
        {
            dbcc_size = Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>(),
            dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE
        };
        // Without DEVICE_NOTIFY_ALL_INTERFACE_CLASSES only the class GUID in the filter would be
        // reported; with it, the zero GUID here is ignored.
        _registration = RegisterDeviceNotification(handle, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE | DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_DEVICECHANGE)
        {
            return IntPtr.Zero;
        }

        var eventCode = wParam.ToInt64();
        if (eventCode == DBT_DEVNODES_CHANGED)
        {
            // Device-tree changes carry no data, so they are reported as a non-removal with no
            // path.
            Changed?.Invoke(false, null);
        }
        else if (eventCode == DBT_DEVICEARRIVAL || eventCode == DBT_DEVICEREMOVECOMPLETE)
        {
            if (lParam != IntPtr.Zero)
            {
                string? path = null;
                // Every broadcast starts with its size and then its type, so offset 4 holds the
                // device type whatever structure follows.
                var info = Marshal.ReadInt32(lParam, 4);
                if (info == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    var nameAt = lParam + Marshal.OffsetOf<DEV_BROADCAST_DEVICEINTERFACE>(nameof(DEV_BROADCAST_DEVICEINTERFACE.dbcc_name)).ToInt32();
                    path = Marshal.PtrToStringUni(nameAt);
                }
                // The first argument is true for a removal and false for an arrival.
                Changed?.Invoke(eventCode == DBT_DEVICEREMOVECOMPLETE, path);
            }
        }
        // handled stays false, so the window's other handlers also see the message.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        _source.RemoveHook(WndProc);
        if (_registration != IntPtr.Zero)
        {
            _ = UnregisterDeviceNotification(_registration);
        }
    }
}
