namespace FirmwareUpdater.Bootloader;

/// <summary>
/// Wire protocol of the USB HID bootloader. Each command is a 64-byte packet starting with the
/// command byte.
/// </summary>
public static class Protocol
{
    // USB identity the bootloader responds to.
    public const ushort VendorId = 0x04D8; // Microchip
    public const ushort ProductId = 0x003C; // HID bootloader application

    // Size of a command packet.
    public const int PacketSize = 64;

    // Command byte (first byte of every packet).
    public const byte QueryDevice = 2;
    public const byte UnlockConfig = 3; // selects ConfigUnlock / ConfigLock
    public const byte EraseDevice = 4;
    public const byte ProgramDevice = 5;
    public const byte ProgramComplete = 6; // closes a written section
    public const byte GetData = 7;
    public const byte ResetDevice = 8;
    public const byte SignFlash = 9; // writes the application's validity signature
    public const byte QueryExtendedInfo = 12;

    /// <summary>
    /// Argument values sent with UnlockConfig.
    /// </summary>
    public const byte ConfigUnlock = 0;
    public const byte ConfigLock = 1;

    // Memory region type tags returned by QueryDevice, one after the other until 0xFF.
    public const byte TypeProgramMemory = 1;
    public const byte TypeEeprom = 2;
    public const byte TypeConfigWords = 3;
    /// <summary>
    /// Ends the region list in the QueryDevice reply.
    /// </summary>
    public const byte TypeEndOfList = 0xFF;

    // Flag value of the extended query.
    public const byte ExtendedQueryFlag = 0xA5;

    // Packet offset of the extended query flag.
    public const int ExtendedQueryFlagOffset = 57;

    /// <summary>
    /// Little-endian: bytes 78 56 34 12 give 0x12345678. The cast to uint keeps the top bit when
    /// byte 3 is 0x80 or more. It needs offset + 3 inside the array.
    /// </summary>
    public static uint ReadUInt32(byte[] p, int offset) =>
        (uint)(p[offset] | (p[offset + 1] << 8) | (p[offset + 2] << 16) | (p[offset + 3] << 24));

    /// <summary>
    /// Little-endian: bytes 34 12 give 0x1234.
    /// </summary>
    public static ushort ReadUInt16(byte[] p, int offset) => (ushort)(p[offset] | (p[offset + 1] << 8));

    /// <summary>
    /// Least significant byte first, the inverse of ReadUInt32.
    /// </summary>
    public static void WriteUInt32(byte[] p, int offset, uint value)
    {
        p[offset] = (byte)value;
        p[offset + 1] = (byte)(value >> 8);
        p[offset + 2] = (byte)(value >> 16);
        p[offset + 3] = (byte)(value >> 24);
    }
}

/// <param name="Type">One of the <c>Protocol.Type*</c> tags.</param>
public sealed record MemoryRegion(byte Type, uint Address, uint Length)
{
    /// <summary>
    /// End is exclusive, one past the last byte of the region.
    /// </summary>
    public uint End => Address + Length;

    public bool Contains(uint address) => address >= Address && address < End;

    /// <summary>
    /// Tag 4 has a name here without a constant in Protocol. Unknown tags fall back to showing the
    /// number.
    /// </summary>
    public string TypeName => Type switch
    {
        Protocol.TypeProgramMemory => "Program memory",
        Protocol.TypeEeprom => "EEPROM",
        Protocol.TypeConfigWords => "Configuration bits",
        4 => "User ID",
        _ => $"Region type {Type}",
    };
}

/// <summary>
/// Extended information reported by the bootloader: versions, the application's validity
/// signature and the erase page size.
/// </summary>
/// <param name="BootloaderMajor">Bootloader version, major part.</param>
/// <param name="BootloaderMinor">Bootloader version, minor part.</param>
/// <param name="ApplicationMajor">Application version, major part; 0xFF means no valid application.</param>
/// <param name="ApplicationMinor">Application version, minor part; 0xFF means no valid application.</param>
/// <param name="SignatureAddress">Flash address of the app-valid marker.</param>
/// <param name="SignatureValue">The marker's "valid" value.</param>
/// <param name="ErasePageSize">Bytes erased as a unit.</param>
public sealed record ExtendedInfo(
    byte BootloaderMajor,
    byte BootloaderMinor,
    byte ApplicationMajor,
    byte ApplicationMinor,
    uint SignatureAddress,
    ushort SignatureValue,
    uint ErasePageSize)
{
    /// <summary>
    /// The minor part is padded to two digits: 1 and 5 give "1.05".
    /// </summary>
    public string BootloaderVersion => $"{BootloaderMajor}.{BootloaderMinor:00}";

    /// <summary>
    /// Only both parts at 0xFF mean no application. A single 0xFF is shown as a number.
    /// </summary>
    public string ApplicationVersion => ApplicationMajor == 0xFF && ApplicationMinor == 0xFF
        ? "none (no application)"
        : $"{ApplicationMajor}.{ApplicationMinor:00}";
}
