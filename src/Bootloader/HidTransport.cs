using System.IO;
using FirmwareUpdater.Hid;

namespace FirmwareUpdater.Bootloader;

/// <summary>A HID bootloader on the USB bus: each packet is one report, with report ID 0 before it.</summary>
public sealed class HidTransport : IBootloaderTransport
{
    private readonly HidHandle _hid;
    private readonly FileStream _stream;
    // A read that timed out stays pending: its report is the next one received.
    private Task<byte[]>? _pending;

    public HidTransport(string path)
    {
        _hid = HidHandle.Open(path, true);
        _stream = new FileStream(_hid.Handle, FileAccess.ReadWrite, 0, false);
        ProductString = _hid.GetProduct();
    }

    public string ProductString { get; }

    public void Send(byte[] packet)
    {
        var report = new byte[packet.Length + 1];
        packet.CopyTo(report, 1);
        _stream.Write(report);
    }

    public byte[] Receive(TimeSpan timeout)
    {
        _pending ??= Task.Run(ReadReport);
        if (Task.WaitAny([_pending], timeout) < 0)
        {
            throw new TimeoutException("The bootloader did not answer.");
        }
        var read = _pending;
        _pending = null;
        return read.GetAwaiter().GetResult();
    }

    private byte[] ReadReport()
    {
        // The input report length includes the report ID byte.
        var report = new byte[Math.Max(_hid.InputReportLength, Protocol.PacketSize + 1)];
        _stream.Read(report);
        return report[1..(Protocol.PacketSize + 1)];
    }

    public void Dispose()
    {
        // A read still waiting for a report is cancelled, so that closing does not wait for it.
        NativeMethods.CancelIoEx(_hid.Handle, IntPtr.Zero);
        _stream.Dispose();
        _hid.Dispose();
    }
}
