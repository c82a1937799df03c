/*
 * Parses a DfuSe memory-map string into flash sectors and drives an ST DfuSe bootloader through an
 * IDfuTransport's control transfers. DfuSeLayout turns the descriptor into consecutive DfuSector
 * ranges and finds the page that covers an address. DfuSeDevice sends download and upload requests
 * and polls the six-byte status that DfuStatus decodes. Commands go out as block-0 downloads, and
 * data moves in block 2 after SetAddress has set the address pointer; both commands and writes
 * wait until the device is idle again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FirmwareUpdater.Hid;

namespace FirmwareUpdater.Dfu;

/// <summary>One erasable flash area with the protection it ends up with.</summary>
public sealed record DfuSector(uint Address, uint Size, int Count, bool Readable, bool Erasable, bool Writable)
{
    /// <summary>
    /// End is exclusive: 128 sectors of 1024 bytes at 0x08000000 end at 0x08020000.
    /// </summary>
    public uint End => Address + Size * (uint)Count;
}

/// <summary>
/// The memory map a DfuSe device reports in its interface string
/// (@Internal Flash   /0x08000000/128*0001Kg,896*0001Kg), parsed into the
/// erasable sectors.
/// </summary>
public sealed partial class DfuSeLayout
{
    public string Name { get; }
    public System.Collections.Generic.IReadOnlyList<DfuSector> Sectors { get; }

    /// <summary>
    /// TryParse only builds a layout with at least one sector, so indexing the first and last
    /// sector never meets an empty list.
    /// </summary>
    public uint Start => Sectors[0].Address;
    public uint End => Sectors[^1].End;
    public uint Size => End - Start;

    private DfuSeLayout(string name, System.Collections.Generic.List<DfuSector> sectors)
    {
        Name = name;
        Sectors = sectors;
    }

    [GeneratedRegex("(\\d+)\\s*\\*\\s*(\\d+)\\s*([ BKM]?)\\s*([a-g])", RegexOptions.IgnoreCase)]
    private static partial Regex SectorPattern();

    /// <summary>
    /// null when the string is not a DfuSe memory map (a malformed one would
    /// make every later write guess and miss).
    /// </summary>
    public static DfuSeLayout? TryParse(string descriptor)
    {
        // After the '@' the fields alternate as name, address, sector list, address, sector list,
        // so one area needs at least three fields.
        if (!descriptor.StartsWith('@'))
        {
            return null;
        }
        var fields = descriptor.Substring(1).Split('/');
        if (fields.Length < 3)
        {
            return null;
        }
        var sectors = new System.Collections.Generic.List<DfuSector>();
        for (var i = 1; i + 1 < fields.Length; i += 2)
        {
            var address = fields[i].Trim();
            if (address.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                address = address.Substring(2);
            }
            if (!uint.TryParse(address, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var start))
            {
                return null;
            }
            foreach (Match match in SectorPattern().Matches(fields[i + 1]))
            {
                var count = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var size = uint.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                // An empty unit group yields ' ' through FirstOrDefault; ' ' and 'B' keep the size
                // in bytes, so 0001K becomes 1024.
                size *= char.ToUpperInvariant(match.Groups[3].Value.FirstOrDefault(' ')) switch
                {
                    'K' => 1024u,
                    'M' => 1048576u,
                    _ => 1u
                };
                // 'a' to 'g' map to 1 to 7: bit 1 means readable, bit 2 erasable and bit 4
                // writable, so 'g' grants all three.
                var bits = char.ToLowerInvariant(match.Groups[4].Value[0]) - 'a' + 1;
                sectors.Add(new DfuSector(start, size, count, (bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0));
                // The next group starts where this one ends: 128 × 1024 bytes after 0x08000000 is
                // 0x08020000.
                start += size * (uint)count;
            }
        }
        // A zero sector size would divide by zero in PageOf, so such maps are rejected.
        return sectors.Count == 0 || sectors.Any(s => s.Size == 0)
            ? null
            : new DfuSeLayout(fields[0].Trim(), sectors);
    }

    /// <summary>
    /// Checks only the overall range, so an address in a gap between areas passes here while PageOf
    /// returns null for it.
    /// </summary>
    public bool Contains(uint address) => address >= Start && address < End;

    /// <summary>Page base and size covering an address.</summary>
    public (uint Page, uint Size)? PageOf(uint address)
    {
        foreach (var sector in Sectors)
        {
            if (address >= sector.Address && address < sector.End)
            {
                // Example: 0x08000500 in 1024-byte sectors at 0x08000000 gives offset 1, so the
                // page is 0x08000400 with size 1024.
                var offset = (address - sector.Address) / sector.Size;
                return (sector.Address + offset * sector.Size, sector.Size);
            }
        }
        return null;
    }

    /// <summary>Mixed sector sizes — "4 × 16 KB + 1 × 64 KB".</summary>
    public string PagesText => string.Join(" + ", Sectors.Select(s => $"{s.Count} × {SizeText(s.Size)}"));

    public static string SizeText(uint bytes) => bytes % 1024 == 0 ? $"{bytes / 1024} KB" : $"{bytes} bytes";
}

public sealed record DfuStatus(byte Status, int PollTimeout, byte State)
{
    // The states of a DfuSe device
    public const byte OK = 0x00;
    public const byte AppIdle = 0;
    public const byte AppDetach = 1;
    public const byte Idle = 2;
    public const byte DownloadSync = 3;
    public const byte DownloadBusy = 4;
    public const byte DownloadIdle = 5;
    public const byte ManifestSync = 6;
    public const byte Manifest = 7;
    public const byte ManifestWaitReset = 8;
    public const byte UploadIdle = 9;
    public const byte Error = 10;

    public static string StatusName(byte status) => status switch
    {
        0x00 => "OK",
        0x01 => "the target memory is not supported (errTARGET)",
        0x02 => "file rejected (errFILE)",
        0x03 => "the memory cannot be written (errWRITE)",
        0x04 => "the memory cannot be erased (errERASE)",
        0x05 => "erase check failed (errCHECK_ERASED)",
        0x06 => "programming failed (errPROG)",
        0x07 => "verify failed (errVERIFY)",
        0x08 => "address out of range (errADDRESS)",
        0x09 => "unexpected end of data (errNOTDONE)",
        0x0A => "corrupt firmware (errFIRMWARE)",
        0x0B => "vendor-specific error (errVENDOR)",
        0x0C => "unexpected USB reset (errUSBR)",
        0x0D => "unexpected power-on reset (errPOR)",
        0x0E => "unknown error (errUNKNOWN)",
        0x0F => "unexpected request (errSTALLEDPKT)",
        _ => $"status 0x{status:X2}"
    };
}

/// <summary>A failure reported by the DFU device.</summary>
public sealed class DfuException : Exception
{
    public DfuException(string message) : base(message) { }
}

/// <summary>
/// The commands of the ST DfuSe bootloader handled over DFU_DNLOAD /
/// DFU_UPLOAD — addresses for erasing, writing, reading and leaving.
/// </summary>
public sealed class DfuSeDevice
{
    // DFU requests
    private const byte Detach = 0x00;
    private const byte Download = 0x01;
    private const byte Upload = 0x02;
    private const byte GetStatusRequest = 0x03;
    private const byte ClearStatus = 0x04;
    private const byte GetStateRequest = 0x05;
    private const byte Abort = 0x06;

    // DfuSe commands (the first byte of a DOWNLOAD payload)
    private const byte SetAddressCommand = 0x21;
    private const byte EraseCommand = 0x41;

    public DfuSeDevice(IDfuTransport transport) => Transport = transport;

    public IDfuTransport Transport { get; }

    public DfuStatus GetStatus()
    {
        var reply = Transport.ControlIn(GetStatusRequest, 0, 6);
        if (reply.Length < 6)
        {
            throw new DfuException("The DFU device sent a short status reply.");
        }
        // The reply holds bStatus, a three-byte little-endian poll timeout in milliseconds, and
        // bState; 00 64 00 00 05 reads as OK, 100 ms, DownloadIdle.
        return new DfuStatus(reply[0], reply[1] | reply[2] << 8 | reply[3] << 16, reply[4]);
    }

    /// <summary>Back to dfuIDLE with a clean status, which most commands require first.</summary>
    public void ToIdle()
    {
        // ClearStatus leaves the Error state, then Abort brings any other state, such as
        // DownloadIdle, back to Idle. A device that is still not idle fails here instead of
        // getting commands in the wrong state.
        var status = GetStatus();
        if (status.State == DfuStatus.Error)
        {
            Transport.ControlOut(ClearStatus, 0, Array.Empty<byte>());
            status = GetStatus();
        }
        if (status.State != DfuStatus.Idle)
        {
            Transport.ControlOut(Abort, 0, Array.Empty<byte>());
            status = GetStatus();
        }
        if (status.State != DfuStatus.Idle)
        {
            throw new DfuException($"The DFU device does not return to idle (state {status.State}, {DfuStatus.StatusName(status.Status)}).");
        }
    }

    private void WaitDownload(TimeSpan limit, string what)
    {
        // The status is checked before the deadline, so a late error or idle reply still counts.
        // Between polls the loop waits for the device's poll timeout, clamped to 1–1000 ms.
        var deadline = DateTime.UtcNow + limit;
        while (true)
        {
            var status = GetStatus();
            // Clearing the status first lets the device leave the Error state for later commands.
            if (status.Status != DfuStatus.OK || status.State == DfuStatus.Error)
            {
                Recover();
                throw new DfuException($"{what}: {DfuStatus.StatusName(status.Status)}.");
            }
            if (status.State is DfuStatus.Idle or DfuStatus.DownloadIdle)
            {
                return;
            }
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"{what}: the device stayed busy.");
            }
            System.Threading.Thread.Sleep(Math.Clamp(status.PollTimeout, 1, 1000));
        }
    }

    private void Recover()
    {
        try
        {
            Transport.ControlOut(ClearStatus, 0, Array.Empty<byte>());
        }
        catch
        {
            // The next command will get the real error.
        }
    }

    private void Command(byte[] payload, TimeSpan limit, string what)
    {
        // Block number 0 marks the payload as a DfuSe command, not data.
        Transport.ControlOut(Download, 0, payload);
        WaitDownload(limit, what);
    }

    /// <summary>
    /// The address follows the command byte in little-endian order: 0x08000400 gives 21 00 04 00
    /// 08.
    /// </summary>
    private static byte[] WithAddress(byte command, uint address) =>
        new[] { command, (byte)address, (byte)(address >> 8), (byte)(address >> 16), (byte)(address >> 24) };

    public void SetAddress(uint address) => Command(WithAddress(SetAddressCommand, address), TimeSpan.FromSeconds(5), $"Set address 0x{address:X8}");

    /// <summary>Erases the page starting at the address.</summary>
    public void ErasePage(uint address) => Command(WithAddress(EraseCommand, address), TimeSpan.FromSeconds(10), $"Erase page 0x{address:X8}");

    /// <summary>Erases the whole flash.</summary>
    public void MassErase() => Command(new[] { EraseCommand }, TimeSpan.FromSeconds(60), "Erase the flash");

    /// <summary>Writes a block at the address.</summary>
    public void Write(uint address, byte[] data)
    {
        SetAddress(address);
        // Block 2 is the first data block in DfuSe, so the data lands exactly at the address just
        // set.
        Transport.ControlOut(Download, 2, data);
        WaitDownload(TimeSpan.FromSeconds(10), $"Write 0x{address:X8}");
    }

    /// <summary>Reads a block starting at the address.</summary>
    public byte[] Read(uint address, int length)
    {
        ToIdle();
        SetAddress(address);
        // Abort takes the device from DownloadIdle after SetAddress back to Idle, which the upload
        // needs before it reads from that address.
        Transport.ControlOut(Abort, 0, Array.Empty<byte>());

        var data = Transport.ControlIn(Upload, 2, length);
        if (data.Length != length)
        {
            throw new DfuException($"Read 0x{address:X8}: {data.Length} of {length} bytes received.");
        }
        return data;
    }

    /// <summary>Jumps to an address (the firmware start) with a manifest phase.</summary>
    public void Leave(uint address)
    {
        ToIdle();
        SetAddress(address);
        // An empty download after SetAddress asks the bootloader to leave for that address; the
        // GetStatus that follows starts the manifest phase.
        Transport.ControlOut(Download, 2, Array.Empty<byte>());
        try
        {
            GetStatus();
        }
        catch
        {
            // Most devices re-enumerate as soon as the manifest starts.
        }
    }
}
