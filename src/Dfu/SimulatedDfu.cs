// A stand-in for the device: a DfuSe ROM bootloader simulated in this process, so that the tool
// runs, and is tested, without the hardware. It is chosen with --simulate NAME.
using System.Buffers.Binary;

namespace FirmwareUpdater.Dfu;

/// <summary>
/// A DfuSe ROM bootloader in the process: DFU states, the DfuSe commands carried out on the
/// GETSTATUS that follows them, and flash kept for the life of the process.
/// </summary>
public sealed class SimulatedDfu : IDfuTransport
{
    /// <summary>A simulated part: its USB identity, its interface strings and its real flash.</summary>
    public sealed record Part(
        string Name,
        string Title,
        ushort VendorId,
        ushort ProductId,
        IReadOnlyList<string> AltNames,
        ushort TransferSize,
        uint FlashSize,
        uint PageSize,
        bool NoDriver = false);

    public const uint FlashStart = 0x08000000;

    // DFU requests and DfuSe commands, as DfuSeDevice sends them.
    private const byte Download = 0x01;
    private const byte Upload = 0x02;
    private const byte GetStatusRequest = 0x03;
    private const byte ClearStatus = 0x04;
    private const byte Abort = 0x06;
    private const byte SetAddressCommand = 0x21;
    private const byte EraseCommand = 0x41;

    // bStatus values.
    private const byte ErrTarget = 0x01;
    private const byte ErrStalledPacket = 0x0F;

    public static readonly IReadOnlyDictionary<string, Part> Profiles = new[]
    {
        new Part("stm32", "STM32F072 DfuSe", 0x0483, 0xDF11,
            ["@Internal Flash  /0x08000000/064*0002Kg", "@Option Bytes  /0x1FFFF800/01*016 e"], 2048, 64 * 2048, 2048),
        new Part("apm32", "APM32F072 DfuSe", 0x314B, 0x0106,
            ["@Internal Flash  /0x08000000/128*001Kg"], 1024, 128 * 1024, 1024, NoDriver: true),
    }.ToDictionary(p => p.Name);

    private static Part? _profile;
    private static byte[] _flash = [];

    /// <summary>
    /// The simulated part, null when no DFU part is simulated. Setting it plugs in a new part of
    /// that profile, with its flash erased and no driver installed.
    /// </summary>
    public static Part? Profile
    {
        get => _profile;
        set
        {
            _profile = value;
            _flash = new byte[value?.FlashSize ?? 0];
            Array.Fill(_flash, (byte)0xFF);
            IsPresent = value is not null;
            DriverInstalled = false;
        }
    }

    /// <summary>False once the part has left the bootloader through a manifest.</summary>
    public static bool IsPresent { get; private set; }

    /// <summary>Set by the simulated driver install; a NoDriver part is found as a DFU part after it.</summary>
    public static bool DriverInstalled { get; set; }

    private readonly Part _part;
    private byte _state = DfuStatus.Idle;
    private byte _status = DfuStatus.OK;
    private uint _pointer = FlashStart;
    private ushort _block;
    private byte[] _download = [];

    public SimulatedDfu()
    {
        _part = Profile ?? throw new InvalidOperationException("No DFU part is simulated.");
        Descriptors = new DfuDescriptors(_part.VendorId, _part.ProductId, 0x2200, "DfuSe bootloader (simulated)", "SIMULATED",
            0, _part.AltNames, _part.TransferSize, 0x011A);
    }

    public DfuDescriptors Descriptors { get; }

    public void SelectAlternateSetting(byte alternateSetting)
    {
        if (alternateSetting >= _part.AltNames.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(alternateSetting));
        }
    }

    public byte[] ControlIn(byte request, ushort value, int length)
    {
        switch (request)
        {
            case GetStatusRequest:
                if (_state == DfuStatus.DownloadSync)
                {
                    Execute();
                }
                else if (_state == DfuStatus.ManifestSync)
                {
                    _state = DfuStatus.Manifest;
                }
                // bStatus, a 24-bit poll timeout of 1 ms, bState, iString.
                return [_status, 1, 0, 0, _state, 0];
            case Upload when _state is DfuStatus.Idle or DfuStatus.UploadIdle && value >= 2:
                var address = _pointer + (uint)(value - 2) * _part.TransferSize;
                if (!InFlash(address, length))
                {
                    return Fail(ErrTarget);
                }
                _state = DfuStatus.UploadIdle;
                return _flash.AsSpan((int)(address - FlashStart), length).ToArray();
            default:
                return Fail(ErrStalledPacket);
        }
    }

    public void ControlOut(byte request, ushort value, byte[] data)
    {
        switch (request)
        {
            case Download when _state is DfuStatus.Idle or DfuStatus.DownloadIdle && data.Length == 0:
                // The manifest: the part leaves the bootloader for its application.
                _state = DfuStatus.ManifestSync;
                IsPresent = false;
                break;
            case Download when _state is DfuStatus.Idle or DfuStatus.DownloadIdle && value != 1:
                _block = value;
                _download = data;
                _state = DfuStatus.DownloadSync;
                break;
            case ClearStatus when _state == DfuStatus.Error:
                _state = DfuStatus.Idle;
                _status = DfuStatus.OK;
                break;
            case Abort when _state != DfuStatus.Error:
                _state = DfuStatus.Idle;
                break;
            default:
                Fail(ErrStalledPacket);
                break;
        }
    }

    /// <summary>Carries out the download received last: a DfuSe command (block 0) or data.</summary>
    private void Execute()
    {
        _state = DfuStatus.DownloadIdle;
        if (_block >= 2)
        {
            var address = _pointer + (uint)(_block - 2) * _part.TransferSize;
            if (!InFlash(address, _download.Length))
            {
                Fail(ErrTarget);
                return;
            }
            // Writing only clears bits, as flash does; only an erase sets them again.
            for (var i = 0; i < _download.Length; i++)
            {
                _flash[address - FlashStart + i] &= _download[i];
            }
        }
        else if (_download is [EraseCommand])
        {
            Array.Fill(_flash, (byte)0xFF);
        }
        else if (_download is [SetAddressCommand or EraseCommand, _, _, _, _])
        {
            var address = BinaryPrimitives.ReadUInt32LittleEndian(_download.AsSpan(1));
            if (!InFlash(address, 1))
            {
                Fail(ErrTarget);
            }
            else if (_download[0] == SetAddressCommand)
            {
                _pointer = address;
            }
            else
            {
                var page = address - (address - FlashStart) % _part.PageSize;
                Array.Fill(_flash, (byte)0xFF, (int)(page - FlashStart), (int)_part.PageSize);
            }
        }
        else
        {
            Fail(ErrStalledPacket);
        }
    }

    private bool InFlash(uint address, int length) =>
        address >= FlashStart && (ulong)address + (ulong)length <= FlashStart + (ulong)_flash.Length;

    private byte[] Fail(byte status)
    {
        _state = DfuStatus.Error;
        _status = status;
        return [];
    }

    public void Dispose()
    {
    }
}
