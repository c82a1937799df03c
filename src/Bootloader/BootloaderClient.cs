namespace FirmwareUpdater.Bootloader;

/// <summary>Carries the 64-byte packets of <see cref="Protocol"/> to and from a HID bootloader.</summary>
public interface IBootloaderTransport : IDisposable
{
    /// <summary>The USB product string.</summary>
    string ProductString { get; }

    void Send(byte[] packet);

    /// <exception cref="TimeoutException">No packet came within <paramref name="timeout"/>.</exception>
    byte[] Receive(TimeSpan timeout);
}

/// <summary>
/// What QueryDevice (and QueryExtendedInfo) reported. Addresses and lengths are the HEX file's
/// byte addresses: on parts with two bytes per address they are twice the device's.
/// </summary>
public sealed record DeviceInfo(
    int BytesPerPacket,
    byte Family,
    IReadOnlyList<MemoryRegion> Regions,
    ExtendedInfo? Extended,
    string ProductString)
{
    /// <summary>Bytes per device address: 2 on PIC24 (2) and PIC16 (4), else 1.</summary>
    public static uint BytesPerAddress(byte family) => family is 2 or 4 ? 2u : 1u;

    public IEnumerable<MemoryRegion> ProgramRegions => Regions.Where(r => r.Type == Protocol.TypeProgramMemory);

    public MemoryRegion? MainProgramRegion => ProgramRegions.FirstOrDefault();

    public MemoryRegion? ConfigRegion => Regions.FirstOrDefault(r => r.Type == Protocol.TypeConfigWords);

    public MemoryRegion? EepromRegion => Regions.FirstOrDefault(r => r.Type == Protocol.TypeEeprom);

    public bool IsPic16 => Family == 4;

    public string FamilyName => Family switch
    {
        1 => "PIC18",
        2 => "PIC24",
        3 => "PIC32",
        4 => "PIC16",
        _ => $"Family {Family}",
    };

    public string DeviceName => ProductString.Length > 0 ? $"{FamilyName} – {ProductString}" : FamilyName;
}

/// <summary>The commands of the HID bootloader, one packet each, over a transport.</summary>
public sealed class BootloaderClient : IDisposable
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);
    // The reply to the QueryDevice after an erase comes only once the erase is done.
    private static readonly TimeSpan EraseTimeout = TimeSpan.FromSeconds(30);

    private readonly IBootloaderTransport _transport;
    private uint _bytesPerAddress = 1;

    public BootloaderClient(IBootloaderTransport transport) => _transport = transport;

    public DeviceInfo Query()
    {
        var reply = Exchange(Protocol.QueryDevice, ReplyTimeout);
        _bytesPerAddress = DeviceInfo.BytesPerAddress(reply[2]);
        var regions = new List<MemoryRegion>();
        // Up to six regions of 9 bytes from byte 3: type, address, length.
        for (var offset = 3; regions.Count < 6 && reply[offset] != Protocol.TypeEndOfList; offset += 9)
        {
            regions.Add(new MemoryRegion(reply[offset], Protocol.ReadUInt32(reply, offset + 1) * _bytesPerAddress,
                Protocol.ReadUInt32(reply, offset + 5) * _bytesPerAddress));
        }
        ExtendedInfo? extended = null;
        if (reply[Protocol.ExtendedQueryFlagOffset] == Protocol.ExtendedQueryFlag)
        {
            var info = Exchange(Protocol.QueryExtendedInfo, ReplyTimeout);
            // Versions are little-endian words with the major part in the high byte.
            extended = new ExtendedInfo(info[2], info[1], info[4], info[3],
                Protocol.ReadUInt32(info, 5) * _bytesPerAddress, Protocol.ReadUInt16(info, 9),
                Protocol.ReadUInt32(info, 11) * _bytesPerAddress);
        }
        return new DeviceInfo(reply[1], reply[2], regions, extended, _transport.ProductString);
    }

    /// <param name="unlock">True lets writes reach the configuration bits.</param>
    public void SetConfigLock(bool unlock) =>
        _transport.Send(Packet(Protocol.UnlockConfig, unlock ? Protocol.ConfigUnlock : Protocol.ConfigLock));

    /// <summary>Erases the program memory and returns once the bootloader answers again.</summary>
    public void Erase()
    {
        _transport.Send(Packet(Protocol.EraseDevice));
        Exchange(Protocol.QueryDevice, EraseTimeout);
    }

    public void Program(uint address, byte[] data) => _transport.Send(DataPacket(Protocol.ProgramDevice, address, data.Length, data));

    public void ProgramComplete() => _transport.Send(Packet(Protocol.ProgramComplete));

    /// <exception cref="TimeoutException">The bootloader does not answer GetData.</exception>
    public byte[] Read(uint address, int length)
    {
        _transport.Send(DataPacket(Protocol.GetData, address, length, []));
        var reply = _transport.Receive(ReplyTimeout);
        return reply[(Protocol.PacketSize - length)..Protocol.PacketSize];
    }

    public void Sign() => _transport.Send(Packet(Protocol.SignFlash));

    public void Reset() => _transport.Send(Packet(Protocol.ResetDevice));

    private byte[] Exchange(byte command, TimeSpan timeout)
    {
        _transport.Send(Packet(command));
        return _transport.Receive(timeout);
    }

    private static byte[] Packet(params byte[] start)
    {
        var packet = new byte[Protocol.PacketSize];
        start.CopyTo(packet, 0);
        return packet;
    }

    /// <summary>Command, device address, size, and the data right-justified in the packet.</summary>
    private byte[] DataPacket(byte command, uint address, int size, byte[] data)
    {
        var packet = Packet(command);
        Protocol.WriteUInt32(packet, 1, address / _bytesPerAddress);
        packet[5] = (byte)size;
        data.CopyTo(packet, Protocol.PacketSize - data.Length);
        return packet;
    }

    public void Dispose() => _transport.Dispose();
}
