/*
 * Programs a chip through its DFU bootloader. Open finds the alternate setting whose name
 * describes flash, parses that layout and returns a target already put into the idle state. Check
 * tests a hex file against the layout. Program erases either the whole flash or only the pages the
 * file touches, writes the file in transfer-sized blocks, and can read them back. Program and
 * Verify both build their blocks through Pages and Blocks, so verification reads back the same
 * address ranges that were written. Every device call goes through Translate, which adds a
 * read-protection hint to vendor and target errors.
 */
using FirmwareUpdater.Bootloader;
using FirmwareUpdater.Targets;

namespace FirmwareUpdater.Dfu;

/// <summary>Programs an STM32 or APM32 through its ROM DFU bootloader.</summary>
public sealed class DfuTarget : ITarget, IDisposable
{
    private readonly DfuSeDevice _dfu;
    private readonly DfuSeLayout _flash;
    private readonly DfuDescriptors _descriptors;
    private readonly int _transfer;

    private DfuTarget(IDfuTransport transport, DfuSeLayout flash)
    {
        _dfu = new DfuSeDevice(transport);
        _descriptors = transport.Descriptors;
        _flash = flash;
        // A reported transfer size outside 1–4096 falls back to 1024 bytes: for example 2048 is
        // kept, while 0 or 8192 becomes 1024.
        _transfer = _descriptors.TransferSize is > 0 and <= 4096 ? _descriptors.TransferSize : 1024;
        Layout = new MemoryLayout(flash.Start, flash.End, flash.Start);
    }

    public static DfuTarget Open(DeviceEndpoint endpoint)
    {
        // A simulated endpoint gets an in-memory bootloader instead of a WinUSB device, so the
        // steps that follow are the same for both.
        IDfuTransport transport = endpoint.Simulated ? new SimulatedDfu() : new WinUsbDfuTransport(endpoint.Path);
        try
        {
            var names = transport.Descriptors.AltNames;
            var alt = -1;
            DfuSeLayout? flash = null;
            // The loop stops at the first name that contains "Flash" and parses as a layout. A
            // matching name that fails to parse leaves flash null, and the search goes on.
            for (var i = 0; i < names.Count && flash == null; i++)
            {
                if (!names[i].Contains("Flash", StringComparison.OrdinalIgnoreCase)) continue;
                flash = DfuSeLayout.TryParse(names[i]);
                alt = i;
            }
            if (flash == null)
                throw new DfuException("The DFU bootloader does not describe its flash memory (" +
                                       string.Join(", ", names.Select(n => "\"" + n + "\"")) + ").");
            // Setting 0 is only switched to when it is not the first entry, so a flash description
            // at index 0 needs no extra request.
            if (alt > 0) transport.SelectAlternateSetting((byte)alt);
            var target = new DfuTarget(transport, flash);
            // The device is put into the idle state before any command is sent, so a leftover
            // error or busy state from earlier does not break the first request.
            target._dfu.ToIdle();
            return target;
        }
        catch
        {
            // If any step fails, the transport is closed before the exception is rethrown, so a
            // failed Open leaves no open device handle.
            transport.Dispose();
            throw;
        }
    }

    private bool IsApm32 => _descriptors.VendorId == KnownDfuBootloaders.Apm32.VendorId;

    /// <summary>
    /// Uses the size of the first sector only, and only to tell chip models apart by name.
    /// </summary>
    private uint PageSize => _flash.Sectors[0].Size;

    public string DeviceName
    {
        get
        {
            var kb = _flash.Size / 1024u;
            if (IsApm32) return kb == 128u ? "APM32F072" : $"APM32 ({kb} KB flash)";
            if (_descriptors.VendorId == KnownDfuBootloaders.Stm32.VendorId)
            {
                // For example, 64 KB with 2048-byte pages gives "STM32F072", while 64 KB with
                // 1024-byte pages gives the generic name.
                return (kb, PageSize) switch
                {
                    (16u or 32u, 1024u) => "STM32F042",
                    (64u or 128u, 2048u) => "STM32F072",
                    _ => $"STM32 ({kb} KB flash)",
                };
            }
            return $"DFU device {_descriptors.VendorId:X4}:{_descriptors.ProductId:X4}";
        }
    }

    /// <summary>
    /// The version is read as BCD. 0x011A is shown as "1.1a"; 0x0110 gives 0x01 from the high byte
    /// and 1 from the next nibble, so "1.1".
    /// </summary>
    public string BootloaderVersion =>
        "ROM, DFU " + (_descriptors.DfuVersion == 0x011A ? "1.1a" : $"{_descriptors.DfuVersion >> 8}.{_descriptors.DfuVersion >> 4 & 15}");

    public MemoryLayout Layout { get; }

    public bool HasConfigBits => false;

    public bool HasEeprom => false;

    public bool CanEraseAll => true;

    public IReadOnlyList<TargetDetail> Details =>
    [
        new TargetDetail("Family", IsApm32 ? "APM32 (Geehy)" : "STM32 (STMicroelectronics)"),
        new TargetDetail("Flash", $"0x{_flash.Start:X8} – 0x{_flash.End - 1u:X8}  ({DfuSeLayout.SizeText(_flash.Size)})"),
        new TargetDetail("Erase pages", _flash.PagesText),
        new TargetDetail("Bootloader", $"{(_descriptors.Product.Length > 0 ? _descriptors.Product.Trim() : "ROM DFU")} (USB {_descriptors.VendorId:X4}:{_descriptors.ProductId:X4}, rev {_descriptors.BcdDevice:X4})"),
        new TargetDetail("Transfer", $"{_transfer} bytes per block"),
    ];

    public int CodeBytes(HexFile hex) => hex.CountIn(_flash.Start, _flash.Size);

    public (string? Error, List<string> Notes) Check(HexFile hex, ProgramOptions options)
    {
        var notes = new List<string>();
        var inFlash = CodeBytes(hex);
        if (inFlash == 0)
            return ($"The file has no data for this chip's flash (0x{_flash.Start:X8} – 0x{_flash.End - 1u:X8}). " +
                    "Is it the firmware for a different controller?", notes);

        // Counts file bytes from the end of flash up to 0x08FFFFFF. Only a flash starting at
        // 0x08000000 treats these as overflow: a 64 KB chip with data at 0x08012000 is rejected.
        var beyond = hex.CountIn(_flash.End, 0x08FFFFFFu - _flash.End);
        if (_flash.Start == 0x08000000u && beyond > 0)
            return ("The firmware is larger than this chip's flash (" + DfuSeLayout.SizeText(_flash.Size) +
                    "): it is for a controller with more memory.", notes);

        // Whatever is neither in flash nor in the overflow range, for example data at 0x1FFFF800,
        // is counted here and skipped when programming.
        var outside = hex.ByteCount - inFlash - beyond;
        if (outside > 0)
            notes.Add($"{outside} bytes outside the flash (option bytes or other memories) are skipped.");
        if (hex.IsBinary)
            notes.Add($"Binary file: written from 0x{_flash.Start:X8}.");

        if (options.EraseAll)
            notes.Add("The whole flash is erased: settings saved by the firmware are lost.");
        else if (Pages(hex).Sum(p => (long)p.Size) < _flash.Size)
            notes.Add("Only the flash pages used by the file are erased: settings the firmware saved in other pages stay.");

        return (null, notes);
    }

    /// <summary>
    /// Maps each flash address in the file to its page. An address inside the last page added is
    /// skipped, so addresses arriving in ascending order give each page once. With 2048-byte pages,
    /// 0x08000000, 0x08000004 and 0x08000800 give two pages.
    /// </summary>
    private List<(uint Start, uint Size)> Pages(HexFile hex)
    {
        var pages = new List<(uint Start, uint Size)>();
        foreach (var address in hex.Data.Keys)
        {
            if (!_flash.Contains(address)) continue;
            if (pages.Count > 0 && address < pages[^1].Start + pages[^1].Size) continue;
            // Contains has already passed, so PageOf is expected to find a page.
            pages.Add(_flash.PageOf(address)!.Value);
        }
        return pages;
    }

    private List<(uint Address, byte[] Data)> Blocks(HexFile hex)
    {
        var blocks = new List<(uint Address, byte[] Data)>();
        foreach (var (pageStart, pageSize) in Pages(hex))
        {
            // Each page is cut into chunks of the transfer size, and the last chunk is shorter if
            // the page is not a multiple of it. A 2048-byte page with 1024-byte transfers gives
            // blocks at +0 and +1024. Chunks without file data are skipped, and gaps inside a
            // chunk are filled with 0xFF.
            for (uint offset = 0; offset < pageSize; offset += (uint)_transfer)
            {
                var address = pageStart + offset;
                var length = (int)Math.Min((uint)_transfer, pageSize - offset);
                if (hex.CountIn(address, (uint)length) == 0) continue;
                var data = new byte[length];
                for (var i = 0; i < length; i++)
                    data[i] = hex.TryGet(address + (uint)i, out var b) ? b : (byte)0xFF;
                blocks.Add((address, data));
            }
        }
        return blocks;
    }

    public void Program(HexFile hex, ProgramOptions options, OperationContext c)
    {
        var pages = Pages(hex);
        var blocks = Blocks(hex);
        // Progress runs from 0 to 0.2 for erasing, from 0.2 to writeEnd for writing, and from
        // writeEnd to 1 for verifying. Without verify, writing stretches to 0.95.
        var writeEnd = options.Verify ? 0.65 : 0.95;
        _dfu.ToIdle();

        if (options.EraseAll)
        {
            c.Log(LogLevel.Info, "Erasing the whole flash…");
            c.Progress.Report(new ProgressInfo("Erasing", 0));
            Translate(() => _dfu.MassErase());
        }
        else
        {
            c.Log(LogLevel.Info, $"Erasing {pages.Count} flash pages…");
            for (var i = 0; i < pages.Count; i++)
            {
                c.Cancel.ThrowIfCancellationRequested();
                var page = pages[i].Start;
                Translate(() => _dfu.ErasePage(page));
                c.Progress.Report(new ProgressInfo("Erasing", 0.2 * (i + 1) / pages.Count));
            }
        }

        c.Log(LogLevel.Info, $"Writing {blocks.Sum(b => b.Data.Length):N0} bytes in {blocks.Count} blocks…");
        for (var i = 0; i < blocks.Count; i++)
        {
            c.Cancel.ThrowIfCancellationRequested();
            var (address, data) = blocks[i];
            Translate(() => _dfu.Write(address, data));
            c.Progress.Report(new ProgressInfo("Writing", 0.2 + (writeEnd - 0.2) * (i + 1) / blocks.Count));
        }

        if (options.Verify) VerifyBlocks(hex, blocks, writeEnd, c);
        else c.Log(LogLevel.Warning, "Verify skipped.");

        c.Progress.Report(new ProgressInfo("Done", 1));
        c.Log(LogLevel.Success, "Programming complete.");
    }

    public void Verify(HexFile hex, OperationContext c)
    {
        // Reuses the same block split as Program and spreads verify progress over the full 0–1
        // range.
        VerifyBlocks(hex, Blocks(hex), 0, c);
        c.Progress.Report(new ProgressInfo("Verified", 1));
    }

    private void VerifyBlocks(HexFile hex, List<(uint Address, byte[] Data)> blocks, double start, OperationContext c)
    {
        c.Log(LogLevel.Info, "Verifying…");
        var checkedBytes = 0;
        for (var i = 0; i < blocks.Count; i++)
        {
            c.Cancel.ThrowIfCancellationRequested();
            var (address, data) = blocks[i];
            var read = Translate(() => _dfu.Read(address, data.Length));
            for (var j = 0; j < data.Length; j++)
            {
                // Only bytes present in the file are compared, so the 0xFF padding added by Blocks
                // is never checked.
                if (!hex.TryGet(address + (uint)j, out var expected)) continue;
                checkedBytes++;
                if (read[j] != expected)
                    throw new OperationFailedException(
                        $"Verify failed at 0x{address + (uint)j:X8}: expected 0x{expected:X2}, read 0x{read[j]:X2}.");
            }
            c.Progress.Report(new ProgressInfo("Verifying", start + (1 - start) * (i + 1) / blocks.Count));
        }
        c.Log(LogLevel.Success, $"Verify OK ({checkedBytes:N0} bytes).");
    }

    public void Erase(OperationContext c)
    {
        _dfu.ToIdle();
        c.Progress.Report(new ProgressInfo("Erasing", 0));
        c.Log(LogLevel.Info, "Erasing the whole flash…");
        Translate(() => _dfu.MassErase());
        c.Progress.Report(new ProgressInfo("Erased", 1));
        c.Log(LogLevel.Success, "Erase complete.");
    }

    /// <summary>
    /// Leaves DFU mode and starts execution at the start of flash.
    /// </summary>
    public void Run() => _dfu.Leave(_flash.Start);

    /// <summary>
    /// Only errors whose message contains errVENDOR or errTARGET gain the read-protection hint.
    /// Every other exception passes through unchanged.
    /// </summary>
    private static T Translate<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (DfuException e) when (e.Message.Contains("errVENDOR") || e.Message.Contains("errTARGET"))
        {
            throw new DfuException(e.Message +
                                   " The chip may be read-protected (RDP): removing the protection erases it and needs STM32CubeProgrammer.");
        }
    }

    /// <summary>
    /// Wraps an action as a function returning a dummy value, so both overloads share the same
    /// error handling.
    /// </summary>
    private static void Translate(Action action) => Translate(() =>
    {
        action();
        return true;
    });

    /// <summary>
    /// Disposing the target closes the transport that Open created.
    /// </summary>
    public void Dispose() => _dfu.Transport.Dispose();
}
