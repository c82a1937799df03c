// A stand-in for the device: a HID bootloader simulated in this process, so that the tool runs,
// and is tested, without the hardware. It is chosen with --simulate NAME.
namespace FirmwareUpdater.Bootloader;

/// <summary>
/// A HID bootloader in the process. It answers the packets of <see cref="Protocol"/> on memory kept
/// for the life of the process, so a reconnect sees what was written.
/// </summary>
public sealed class SimulatedBootloader : IBootloaderTransport
{
    /// <summary>
    /// A simulated part. Regions and the extended info are in device addresses, as the bootloader
    /// reports them; the application version is read from the word at <paramref name="VersionAddress"/>.
    /// </summary>
    /// <param name="ReadBack">Whether GetData is answered.</param>
    public sealed record Part(
        string Name,
        string Title,
        byte Family,
        byte BytesPerPacket,
        IReadOnlyList<MemoryRegion> Regions,
        bool ReadBack,
        ExtendedInfo? Extended = null,
        uint VersionAddress = 0);

    public static readonly IReadOnlyDictionary<string, Part> Profiles = new[]
    {
        new Part("pic18", "PIC18 HID bootloader", 1, 56,
            [
                new(Protocol.TypeProgramMemory, 0x1000, 0x7000),
                new(Protocol.TypeEeprom, 0xF00000, 256),
                new(Protocol.TypeConfigWords, 0x300000, 14),
            ],
            true, new ExtendedInfo(1, 2, 0xFF, 0xFF, 0x1006, 0x600D, 64), 0x1016),
        new Part("pic16", "PIC16 HID bootloader", 4, 56,
            [
                new(Protocol.TypeProgramMemory, 0x800, 0x1800),
                new(Protocol.TypeConfigWords, 0x8007, 2),
            ],
            false),
    }.ToDictionary(p => p.Name);

    private static Part _profile = Profiles["pic18"];
    // Written bytes by the HEX file's byte address; a missing byte is blank.
    private static readonly Dictionary<uint, byte> Memory = [];

    /// <summary>The simulated part. Setting it plugs in a new, blank part of that profile.</summary>
    public static Part Profile
    {
        get => _profile;
        set
        {
            _profile = value;
            Memory.Clear();
            IsPresent = true;
        }
    }

    /// <summary>True until the part is reset into its application.</summary>
    public static bool IsPresent { get; private set; } = true;

    private readonly Part _part = Profile;
    private readonly uint _bytesPerAddress = DeviceInfo.BytesPerAddress(Profile.Family);
    private readonly Queue<byte[]> _replies = new();
    private bool _configUnlocked;

    public string ProductString => "HID bootloader (simulated)";

    public void Send(byte[] packet)
    {
        var address = Protocol.ReadUInt32(packet, 1) * _bytesPerAddress;
        int size = packet[5];
        switch (packet[0])
        {
            case Protocol.QueryDevice:
                _replies.Enqueue(QueryReply());
                break;
            case Protocol.QueryExtendedInfo when _part.Extended is { } extended:
                var version = (ushort)(ReadByte(_part.VersionAddress * _bytesPerAddress) |
                                       ReadByte(_part.VersionAddress * _bytesPerAddress + 1) << 8);
                var info = new byte[Protocol.PacketSize];
                info[0] = Protocol.QueryExtendedInfo;
                info[1] = extended.BootloaderMinor;
                info[2] = extended.BootloaderMajor;
                info[3] = (byte)version;
                info[4] = (byte)(version >> 8);
                Protocol.WriteUInt32(info, 5, extended.SignatureAddress);
                info[9] = (byte)extended.SignatureValue;
                info[10] = (byte)(extended.SignatureValue >> 8);
                Protocol.WriteUInt32(info, 11, extended.ErasePageSize);
                _replies.Enqueue(info);
                break;
            case Protocol.UnlockConfig:
                _configUnlocked = packet[1] == Protocol.ConfigUnlock;
                break;
            case Protocol.EraseDevice:
                foreach (var key in Memory.Keys.Where(a => Region(a)?.Type == Protocol.TypeProgramMemory).ToList())
                {
                    Memory.Remove(key);
                }
                break;
            case Protocol.ProgramDevice:
                for (var i = 0; i < size; i++)
                {
                    Write(address + (uint)i, packet[Protocol.PacketSize - size + i]);
                }
                break;
            case Protocol.GetData when _part.ReadBack:
                var reply = packet.ToArray();
                for (var i = 0; i < size; i++)
                {
                    reply[Protocol.PacketSize - size + i] = ReadByte(address + (uint)i);
                }
                _replies.Enqueue(reply);
                break;
            case Protocol.SignFlash when _part.Extended is { } extended:
                var signature = extended.SignatureAddress * _bytesPerAddress;
                Memory[signature] = (byte)extended.SignatureValue;
                Memory[signature + 1] = (byte)(extended.SignatureValue >> 8);
                break;
            case Protocol.ResetDevice:
                IsPresent = false;
                break;
        }
    }

    /// <summary>Nothing waits in the process: with no reply queued, the time is already up.</summary>
    public byte[] Receive(TimeSpan timeout) =>
        _replies.TryDequeue(out var reply) ? reply : throw new TimeoutException("The bootloader did not answer.");

    private byte[] QueryReply()
    {
        var reply = new byte[Protocol.PacketSize];
        reply[0] = Protocol.QueryDevice;
        reply[1] = _part.BytesPerPacket;
        reply[2] = _part.Family;
        var offset = 3;
        foreach (var region in _part.Regions)
        {
            reply[offset] = region.Type;
            Protocol.WriteUInt32(reply, offset + 1, region.Address);
            Protocol.WriteUInt32(reply, offset + 5, region.Length);
            offset += 9;
        }
        reply[offset] = Protocol.TypeEndOfList;
        if (_part.Extended is not null)
        {
            reply[Protocol.ExtendedQueryFlagOffset] = Protocol.ExtendedQueryFlag;
        }
        return reply;
    }

    /// <summary>The region holding a byte address, or null outside the memory map.</summary>
    private MemoryRegion? Region(uint address) =>
        _part.Regions.FirstOrDefault(r => address / _bytesPerAddress >= r.Address && address / _bytesPerAddress < r.End);

    /// <summary>Bytes outside the map are dropped; configuration bits take writes only while unlocked.</summary>
    private void Write(uint address, byte value)
    {
        var region = Region(address);
        if (region is not null && (region.Type != Protocol.TypeConfigWords || _configUnlocked))
        {
            Memory[address] = value;
        }
    }

    private byte ReadByte(uint address) =>
        Memory.TryGetValue(address, out var value) ? value : _part.Family == 4 && (address & 1) == 1 ? (byte)0x3F : (byte)0xFF;

    public void Dispose()
    {
    }
}
