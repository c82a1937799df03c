namespace FirmwareUpdater.Bootloader;

/// <summary>
/// How a planned region is written: erase/verify step/progress report per chunk.
/// </summary>
public sealed class Programmer
{
    /// <summary>
    /// One planned write. EndsSection means a ProgramComplete follows this packet when it is
    /// program memory.
    /// </summary>
    private sealed record Chunk(uint Address, byte[] Data, bool EndsSection);

    private readonly BootloaderClient _client;
    private readonly DeviceInfo _device;
    private readonly Action<LogLevel, string> _log;
    private readonly IProgress<ProgressInfo> _progress;
    private readonly CancellationToken _cancel;

    public Programmer(
        BootloaderClient client,
        DeviceInfo device,
        Action<LogLevel, string> log,
        IProgress<ProgressInfo> progress,
        CancellationToken cancel)
    {
        _client = client;
        _device = device;
        _log = log;
        _progress = progress;
        _cancel = cancel;
    }

    /// <summary>
    /// Pre-flight review of <paramref name="hex"/> against <paramref name="device"/>. Returns an error if
    /// the file is unusable, otherwise the list of notes worth surfacing (skipped config/EEPROM bytes,
    /// data outside the memory maps). A file with code below the bootloader region means it was built
    /// for the wrong configuration — that blocks programming rather than getting "fixed".
    /// </summary>
    public static (string? Error, List<string> Notes) Check(HexFile hex, DeviceInfo device, ProgramOptions options)
    {
        var notes = new List<string>();
        var mainRegion = device.MainProgramRegion;
        if (mainRegion is null)
        {
            return ("The bootloader reported no program memory.", notes);
        }

        // Anything below the first program region counts as the bootloader's area. That is refused
        // outright rather than trimmed away.
        if (hex.CountIn(0, mainRegion.Address) > 0)
        {
            return (
                $"The file has code below 0x{mainRegion.Address:X4}, inside the bootloader. Use the firmware built for the bootloader " +
                "(\"For_bootloader\" configuration), not the standalone or combined build.",
                notes);
        }

        // This counts only bytes inside program regions. A file with EEPROM or config data alone
        // still fails here.
        var withinRegions = device.ProgramRegions.Sum(r => hex.CountIn(r.Address, r.Length));
        if (withinRegions == 0)
        {
            return ("The file has no data for this device's program memory. Is it for a different chip?", notes);
        }

        // Non-blank bytes outside every region of the device would be silently dropped.
        var outOfRange = hex.Data.Count(kv => !device.Regions.Any(r => r.Contains(kv.Key)) &&
            !IsFiller(device, kv.Key, kv.Value));
        if (outOfRange > 0)
        {
            notes.Add($"{outOfRange} bytes lie outside the device's memory map and are skipped.");
        }

        if (device.ConfigRegion is { } configRegion && hex.CountIn(configRegion.Address, configRegion.Length) > 0)
        {
            notes.Add(options.ProgramConfig
                ? "Configuration bits will be written."
                : "Configuration bits in the file are skipped (the bootloader's settings stay).");
        }

        if (device.EepromRegion is { } eepromRegion && hex.CountIn(eepromRegion.Address, eepromRegion.Length) > 0 &&
            !options.ProgramEeprom)
        {
            notes.Add("EEPROM data in the file is skipped.");
        }

        // Regions of other types, such as tag 4 (User ID), are never written by Program, so data
        // for them is only reported.
        foreach (var region in device.Regions.Where(r => r.Type is not (Protocol.TypeProgramMemory or Protocol.TypeEeprom or Protocol.TypeConfigWords)))
        {
            if (OutsideCount(hex, device, region.Address, region.Length) > 0)
            {
                notes.Add($"Data for {region.TypeName} at 0x{region.Address:X} is skipped.");
            }
        }

        return (null, notes);
    }

    /// <summary>
    /// Erases the application area and leaves the device ready to be programmed. Lets the user wipe a
    /// device without reprogramming it.
    /// </summary>
    public void Erase()
    {
        // Erase always relocks configuration, so an unlock from an earlier run does not carry
        // over.
        _client.SetConfigLock(false);
        _progress.Report(new ProgressInfo("Erasing", 0));
        _log(LogLevel.Info, "Erasing the application area…");
        _client.Erase();
        _progress.Report(new ProgressInfo("Erased", 1));
        _log(LogLevel.Success, "Erase complete.");
    }

    // Bytes that hold the bootloader's flash signature — the file's content there must not be written.
    private bool IsSignature(uint address)
    {
        var extended = _device.Extended;
        // The marker spans two bytes, SignatureAddress and SignatureAddress + 1, matching the
        // 16-bit SignatureValue.
        return extended is not null && address >= extended.SignatureAddress && address < extended.SignatureAddress + 2;
    }

    // Odd addresses on 16-bit parts read as 0x3F while the rest of a word reads as 0xFF.
    private byte BlankByte(uint address) => (_device.IsPic16 && (address & 1) == 1) ? (byte)0x3F : (byte)0xFF;

    // Splits the file contents of a program-type region into packets. Packets holding only blank bytes
    // are skipped; the packet before such a gap is marked as ending a section.
    private List<Chunk> PlanRegion(HexFile hex, MemoryRegion region)
    {
        var chunks = new List<Chunk>();
        if (hex.CountIn(region.Address, region.Length) == 0)
        {
            return chunks;
        }

        var packet = _device.BytesPerPacket;
        // The last packet of a region may be short: a 100-byte region with 56-byte packets gives
        // packets of 56 and 44 bytes.
        for (uint offset = 0; offset < region.Length; offset += (uint)packet)
        {
            var count = (int)Math.Min(packet, region.Length - offset);
            var address = region.Address + offset;
            var data = new byte[count];
            var empty = true;
            for (var i = 0; i < count; i++)
            {
                var addr = address + (uint)i;
                // Signature bytes stay blank, so the application is only marked valid by Sign at
                // the very end. Bytes missing from the file take the blank value of their address.
                data[i] = IsSignature(addr) || !hex.TryGet(addr, out var b) ? BlankByte(addr) : b;
                // A file byte equal to the blank value counts as empty. A packet made only of such
                // bytes is not sent.
                if (data[i] != BlankByte(addr))
                {
                    empty = false;
                }
            }

            if (empty)
            {
                // Gap in the data: close the section of the previous chunk instead of writing filler.
                if (chunks.Count > 0 && !chunks[^1].EndsSection)
                {
                    chunks[^1] = chunks[^1] with { EndsSection = true };
                }
            }
            else
            {
                chunks.Add(new Chunk(address, data, false));
            }
        }

        // Every region ends with a closed section, so its data is completed before the next
        // region's packets start.
        if (chunks.Count > 0)
        {
            chunks[^1] = chunks[^1] with { EndsSection = true };
        }

        return chunks;
    }

    // Splits a sparse region (config bits / EEPROM) into packets: each run of contiguous bytes inside
    // the region is cut at the packet size.
    private List<Chunk> PlanSparse(HexFile hex, MemoryRegion region)
    {
        var chunks = new List<Chunk>();
        // Runs cover the whole file and are clipped to this region. A run entirely outside the
        // region leaves from >= to and yields nothing. For example, 16 bytes starting 8 bytes
        // before the region yield one 8-byte packet.
        foreach (var (start, length) in hex.Runs())
        {
            var end = start + length;
            var from = Math.Max(start, region.Address);
            var to = Math.Min(end, region.End);
            for (var address = from; address < to; address += (uint)_device.BytesPerPacket)
            {
                var count = (int)Math.Min(_device.BytesPerPacket, to - address);
                var data = new byte[count];
                for (var i = 0; i < count; i++)
                {
                    hex.TryGet(address + (uint)i, out data[i]);
                }

                chunks.Add(new Chunk(address, data, address + (uint)count >= to));
            }
        }

        return chunks;
    }

    private List<Chunk> PlanProgramMemory(HexFile hex)
    {
        return _device.ProgramRegions.SelectMany(r => PlanRegion(hex, r)).ToList();
    }

    /// <summary>
    /// Programs <paramref name="hex"/> into the device: the application area is erased, program memory
    /// is written, then EEPROM and configuration bits when selected. After an optional read-back verify
    /// the application is marked as valid if the bootloader supports the flash signature.
    /// </summary>
    /// <exception cref="OperationFailedException">The device's post-write read-back disagrees with the file.</exception>
    /// <exception cref="OperationCanceledException">The user cancelled.</exception>
    public void Program(HexFile hex, ProgramOptions options)
    {
        var programChunks = PlanProgramMemory(hex);
        // Config data is planned only when requested and the device reports a config region.
        // Otherwise nothing is written there.
        var configChunks = options.ProgramConfig && _device.ConfigRegion is { } config
            ? PlanSparse(hex, config)
            : [];
        var eepromChunks = options.ProgramEeprom && _device.EepromRegion is { } eeprom
            ? PlanSparse(hex, eeprom)
            : [];

        var writeTotal = programChunks.Count + configChunks.Count + eepromChunks.Count;
        // Progress budget: erase takes 0 to 0.1, then writes fill 0.1 to 0.7 when verifying
        // (leaving 0.3 for verify) or 0.1 to 1.0 when not. For example, 20 of 40 packets with
        // verify gives 0.1 + 0.6 × 20 / 40 = 0.4.
        var writeShare = options.Verify ? 0.6 : 0.9;

        // Config is unlocked only when config packets will be sent. It is relocked after all
        // writes.
        _client.SetConfigLock(configChunks.Count > 0);

        _progress.Report(new ProgressInfo("Erasing", 0));
        _log(LogLevel.Info, "Erasing the application area…");
        _client.Erase();

        _log(LogLevel.Info,
            $"Writing {programChunks.Sum(p => p.Data.Length):N0} bytes of program memory in {programChunks.Count} packets…");
        var done = 0;
        void Step()
        {
            done++;
            // Progress is reported every fourth packet and on the last one. Math.Max keeps the
            // division defined when there is nothing to write.
            if (done % 4 == 0 || done == writeTotal)
            {
                _progress.Report(new ProgressInfo("Writing", 0.1 + (writeShare * done / Math.Max(1, writeTotal))));
            }
        }

        foreach (var chunk in programChunks)
        {
            _cancel.ThrowIfCancellationRequested();
            _client.Program(chunk.Address, chunk.Data);
            if (chunk.EndsSection)
            {
                // A section is completed after its last packet, either before a gap or at the end
                // of a region.
                _client.ProgramComplete();
            }

            Step();
        }

        // EEPROM is written before config, and neither sends ProgramComplete.
        foreach (var chunk in eepromChunks.Concat(configChunks))
        {
            _cancel.ThrowIfCancellationRequested();
            _client.Program(chunk.Address, chunk.Data);
            Step();
        }

        _client.SetConfigLock(false);
        if (configChunks.Count > 0)
        {
            _log(LogLevel.Info, "Configuration bits written.");
        }

        if (eepromChunks.Count > 0)
        {
            _log(LogLevel.Info, "EEPROM written.");
        }

        if (options.Verify)
        {
            // Only program memory is read back. EEPROM and config bits are not compared.
            VerifyChunks(programChunks, 0.1 + writeShare);
        }
        else
        {
            _log(LogLevel.Warning, "Verify skipped.");
        }

        // Signing comes after verify, so a failed verify or a cancellation throws first and leaves
        // the application unmarked.
        if (_device.Extended is not null)
        {
            _client.Sign();
            _log(LogLevel.Info, "Application marked as valid (flash signature written).");
        }

        _progress.Report(new ProgressInfo("Done", 1));
        _log(LogLevel.Success, "Programming complete.");
    }

    /// <summary>
    /// Reads back the program memory <paramref name="hex"/> covers and compares it with the file.
    /// Uses the same chunking and blank bytes as <see cref="Program"/>, so a programmed device verifies
    /// clean by construction.
    /// </summary>
    public void Verify(HexFile hex)
    {
        // The plan is rebuilt from the file, and progress runs over the whole 0 to 1 range.
        VerifyChunks(PlanProgramMemory(hex), 0);
        _progress.Report(new ProgressInfo("Verified", 1));
    }

    private void VerifyChunks(List<Chunk> chunks, double startFraction)
    {
        _log(LogLevel.Info, "Verifying…");
        var checked_ = 0;
        foreach (var chunk in chunks)
        {
            _cancel.ThrowIfCancellationRequested();
            byte[] data;
            try
            {
                data = _client.Read(chunk.Address, chunk.Data.Length);
            }
            catch (TimeoutException) when (checked_ == 0)
            {
                throw new ReadBackUnsupportedException();
            }

            for (var i = 0; i < chunk.Data.Length; i++)
            {
                var address = chunk.Address + (uint)i;
                if (IsSignature(address))
                {
                    continue; // the flash signature is not compared
                }

                // Odd addresses on 16-bit parts hold only the low byte; the high byte reads as 0x3F.
                var mask = (byte)(_device.IsPic16 && (address & 1) == 1 ? 0x3F : 0xFF);
                // Only the masked bits are compared, so the 0x3F high byte on 16-bit parts never
                // causes a mismatch.
                if ((data[i] & mask) != (chunk.Data[i] & mask))
                {
                    throw new OperationFailedException($"Verify failed at 0x{address:X5}: expected 0x{chunk.Data[i] & mask:X2}, read 0x{data[i] & mask:X2}.");
                }
            }

            checked_++;
            // Progress rises from startFraction to 1, reported every fourth packet and on the last
            // one.
            if (checked_ % 4 == 0 || checked_ == chunks.Count)
            {
                _progress.Report(new ProgressInfo("Verifying", startFraction + ((1 - startFraction) * checked_ / Math.Max(1, chunks.Count))));
            }
        }

        _log(LogLevel.Success, $"Verify OK ({chunks.Sum(c => c.Data.Length):N0} bytes).");
    }

    // Blank bytes (0xFF, or 0x3F at odd addresses on 16-bit parts) are filler and not worth reporting.
    private static bool IsFiller(DeviceInfo device, uint address, byte value) =>
        value == 0xFF || (device.IsPic16 && (address & 1) == 1 && value == 0x3F);

    /// <summary>
    /// Counts non-filler file bytes in the half-open range [start, start + length).
    /// </summary>
    private static int OutsideCount(HexFile hex, DeviceInfo device, uint start, uint length) =>
        hex.Data.Count(kv => kv.Key >= start && kv.Key < start + length && !IsFiller(device, kv.Key, kv.Value));
}
