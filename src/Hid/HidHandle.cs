/*
 * Opens a HID device path as a file handle and records its input and feature report lengths from
 * the device's capabilities. It then reads the product and serial strings through that handle.
 * HidHandle owns the SafeFileHandle and closes it on Dispose.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FirmwareUpdater.Hid;

/// <summary>
/// An open HID device together with its report sizes from
/// HidD_GetPreparsedData/HidP_GetCaps.
/// </summary>
internal sealed class HidHandle : IDisposable
{
    public SafeFileHandle Handle { get; }
    public string Path { get; }
    public int InputReportLength { get; }
    public int FeatureReportLength { get; }

    private HidHandle(SafeFileHandle handle, string path, int inputLength, int featureLength)
    {
        Handle = handle;
        Path = path;
        InputReportLength = inputLength;
        FeatureReportLength = featureLength;
    }

    public static HidHandle Open(string path, bool readWrite)
    {
        // With readWrite false the handle is opened with no read or write access, which is enough
        // for the HidD_ queries below.
        var handle = NativeMethods.CreateFile(path,
            readWrite ? NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE : 0,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the HID device");
        }

        // Both lengths stay 0 when the preparsed data or the capabilities cannot be read; the open
        // still succeeds.
        int input = 0, feature = 0;
        if (NativeMethods.HidD_GetPreparsedData(handle, out var preparsed))
        {
            try
            {
                if (NativeMethods.HidP_GetCaps(preparsed, out var caps) == NativeMethods.HIDP_STATUS_SUCCESS)
                {
                    input = caps.InputReportByteLength;
                    feature = caps.FeatureReportByteLength;
                }
            }
            finally
            {
                // The preparsed data is freed whether or not HidP_GetCaps succeeded.
                _ = NativeMethods.HidD_FreePreparsedData(preparsed);
            }
        }

        return new HidHandle(handle, path, input, feature);
    }

    public string GetSerialNumber() => GetString(NativeMethods.HidD_GetSerialNumberString);

    public string GetProduct() => GetString(NativeMethods.HidD_GetProductString);

    private string GetString(Func<SafeFileHandle, byte[], int, bool> getter)
    {
        // The 256 bytes hold 128 UTF-16 characters. The text is cut at the first NUL, or returned
        // whole when the buffer has none, and a failed call gives an empty string.
        var buffer = new byte[256];
        if (!getter(Handle, buffer, buffer.Length))
        {
            return string.Empty;
        }
        var text = Encoding.Unicode.GetString(buffer);
        var zero = text.IndexOf('\0');
        return zero < 0 ? text : text.Substring(0, zero);
    }

    public void Dispose() => Handle.Dispose();
}
