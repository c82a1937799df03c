using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FirmwareUpdater.Dfu;

/// <summary>The winusb.dll calls behind <see cref="WinUsbDfuTransport"/>, and the cfgmgr32.dll calls of the DFU scan.</summary>
internal static class WinUsbNative
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WINUSB_SETUP_PACKET
    {
        public byte RequestType;
        public byte Request;
        public ushort Value;
        public ushort Index;
        public ushort Length;
    }

    [DllImport("winusb.dll", SetLastError = true)]
    public static extern bool WinUsb_Initialize(SafeFileHandle device, out IntPtr interfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    public static extern bool WinUsb_Free(IntPtr interfaceHandle);

    [DllImport("winusb.dll", SetLastError = true)]
    public static extern bool WinUsb_GetDescriptor(IntPtr interfaceHandle, byte descriptorType, byte index, ushort languageId,
        byte[] buffer, int bufferLength, out int lengthTransferred);

    [DllImport("winusb.dll", SetLastError = true)]
    public static extern bool WinUsb_ControlTransfer(IntPtr interfaceHandle, WINUSB_SETUP_PACKET setupPacket, byte[] buffer,
        int bufferLength, out int lengthTransferred, IntPtr overlapped);

    [DllImport("winusb.dll", SetLastError = true)]
    public static extern bool WinUsb_SetCurrentAlternateSetting(IntPtr interfaceHandle, byte alternateSetting);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Get_Device_ID_List_SizeW(out int length, string filter, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, int bufferLength, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Locate_DevNodeW(out int devInst, string deviceId, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Get_DevNode_Registry_PropertyW(int devInst, int property, out int registryDataType,
        [Out] byte[]? buffer, ref int length, int flags);

    [DllImport("cfgmgr32.dll")]
    public static extern int CM_Open_DevNode_Key(int devInst, int samDesired, int hardwareProfile, int disposition,
        out SafeRegistryHandle key, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Get_Device_Interface_List_SizeW(out int length, ref Guid interfaceClassGuid, string deviceId, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    public static extern int CM_Get_Device_Interface_ListW(ref Guid interfaceClassGuid, string deviceId, [Out] char[] buffer,
        int bufferLength, int flags);

    /// <summary>The strings of a list that ends with an empty string (a double null).</summary>
    public static IEnumerable<string> MultiString(char[] buffer) =>
        new string(buffer).Split('\0').TakeWhile(s => s.Length > 0);
}
