using System.Globalization;
using System.IO;

namespace FirmwareUpdater.Bootloader;

/// <summary>
/// A firmware file as bytes by address: an Intel HEX file, or a raw .bin file placed at the
/// STM32/APM32 flash start.
/// </summary>
public sealed class HexFile
{
    /// <summary>Where a .bin file is placed.</summary>
    public const uint BinaryStart = 0x08000000;

    private readonly uint[] _addresses;

    private HexFile(string path, DateTime lastWriteTimeUtc, SortedDictionary<uint, byte> data, bool isBinary)
    {
        Path = path;
        LastWriteTimeUtc = lastWriteTimeUtc;
        Data = data;
        IsBinary = isBinary;
        _addresses = data.Keys.ToArray();
    }

    public string Path { get; }

    /// <summary>The file's time when it was read.</summary>
    public DateTime LastWriteTimeUtc { get; }

    /// <summary>Each byte by its address, keys ascending.</summary>
    public IReadOnlyDictionary<uint, byte> Data { get; }

    public int ByteCount => _addresses.Length;

    public uint MinAddress => _addresses[0];

    public uint MaxAddress => _addresses[^1];

    public bool IsBinary { get; }

    /// <summary>Bytes in [start, start + length); the end may lie past 4 GB.</summary>
    public int CountIn(uint start, uint length) => CountBelow((ulong)start + length) - CountBelow(start);

    private int CountBelow(ulong address)
    {
        if (address > uint.MaxValue) return _addresses.Length;
        var index = Array.BinarySearch(_addresses, (uint)address);
        return index < 0 ? ~index : index;
    }

    public bool TryGet(uint address, out byte value) => Data.TryGetValue(address, out value);

    /// <summary>The runs of contiguous addresses, ascending.</summary>
    public IEnumerable<(uint Start, uint Length)> Runs()
    {
        for (var i = 0; i < _addresses.Length;)
        {
            var start = i;
            while (++i < _addresses.Length && _addresses[i] == _addresses[i - 1] + 1) { }
            yield return (_addresses[start], (uint)(i - start));
        }
    }

    /// <exception cref="InvalidDataException">The file is malformed or holds no data.</exception>
    public static HexFile Load(string path)
    {
        var time = File.GetLastWriteTimeUtc(path);
        var data = new SortedDictionary<uint, byte>();
        var binary = path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase);
        if (binary)
        {
            var bytes = File.ReadAllBytes(path);
            for (var i = 0; i < bytes.Length; i++) data[BinaryStart + (uint)i] = bytes[i];
        }
        else
        {
            ReadHex(File.ReadAllLines(path), data);
        }
        if (data.Count == 0) throw new InvalidDataException("The file holds no data.");
        return new HexFile(path, time, data, binary);
    }

    private static void ReadHex(string[] lines, SortedDictionary<uint, byte> data)
    {
        uint baseAddress = 0;
        for (var n = 0; n < lines.Length; n++)
        {
            var line = lines[n].Trim();
            if (line.Length == 0) continue;
            var record = Parse(line) ?? throw new InvalidDataException($"Line {n + 1} is not an Intel HEX record.");
            // The sum of all bytes of a record, its checksum included, is 0 modulo 256.
            if (record.Sum(b => b) % 256 != 0) throw new InvalidDataException($"Line {n + 1}: wrong checksum.");
            // Record: length, 16-bit offset (big-endian), type, data, checksum.
            var length = record[0];
            var offset = (uint)(record[1] << 8 | record[2]);
            var field = (uint)(record.Length > 5 ? record[4] << 8 | record[5] : 0);
            switch (record[3])
            {
                case 0x00:
                    for (var i = 0; i < length; i++) data[baseAddress + offset + (uint)i] = record[4 + i];
                    break;
                case 0x01:
                    return;
                case 0x02:
                    baseAddress = field << 4;
                    break;
                case 0x04:
                    baseAddress = field << 16;
                    break;
                case 0x03 or 0x05:
                    break;
                default:
                    throw new InvalidDataException($"Line {n + 1}: unknown record type {record[3]:X2}.");
            }
        }
    }

    /// <summary>The bytes of ":LLAAAATT…CC", or null when the line is not such a record.</summary>
    private static byte[]? Parse(string line)
    {
        if (line[0] != ':' || line.Length % 2 == 0 || line.Length < 11) return null;
        var bytes = new byte[(line.Length - 1) / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            if (!byte.TryParse(line.AsSpan(1 + 2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i])) return null;
        }
        return bytes.Length == bytes[0] + 5 ? bytes : null;
    }
}
