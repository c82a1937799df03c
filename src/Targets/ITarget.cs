using FirmwareUpdater.Bootloader;

namespace FirmwareUpdater.Targets;

/// <summary>One piece of information about a connected bootloader, in the order the UI shows it.</summary>
public sealed record TargetDetail(string Label, string Value);

/// <summary>
/// What an operation on a target may use from its host: where status text goes, where progress is
/// reported, and when to stop.
/// </summary>
public sealed record OperationContext(
    Action<LogLevel, string> Log,
    IProgress<ProgressInfo> Progress,
    CancellationToken Cancel);

/// <summary>Where a part's address space sits, in the byte addresses an Intel HEX file uses.</summary>
public sealed record MemoryLayout(uint Start, uint End, uint AppStart)
{
    /// <summary>
    /// End must not be below AppStart, or the uint wraps. (0, 0x8000, 0x1000) gives 0x7000.
    /// </summary>
    public uint AppLength => End - AppStart;
}

/// <summary>
/// A device to update. HID and DfuSe speak nothing alike, so the tool talks to them only through
/// this: what the uploaded file may touch, and what each part can actually do.
/// </summary>
public interface ITarget : IDisposable
{
    /// <summary>Family, product and bootloader as the status pane shows them.</summary>
    string DeviceName { get; }

    /// <summary>
    /// Display text only; it is never parsed.
    /// </summary>
    string BootloaderVersion { get; }

    /// <summary>
    /// The whole memory range an Intel HEX file may use on this part, and where the application
    /// starts.
    /// </summary>
    MemoryLayout Layout { get; }

    /// <summary>True when the bootloader exposes a Config bits region.</summary>
    bool HasConfigBits { get; }

    /// <summary>
    /// True when the bootloader exposes an EEPROM region.
    /// </summary>
    bool HasEeprom { get; }

    /// <summary>Can erase everything, not just the program area.</summary>
    bool CanEraseAll { get; }

    /// <summary>Bootloader session data in the order the UI lists it.</summary>
    IReadOnlyList<TargetDetail> Details { get; }

    /// <summary>Bytes of program memory this HEX file fills.</summary>
    int CodeBytes(HexFile hex);

    /// <summary>Checks the file against this part: an error when it is unusable, and notes worth showing.</summary>
    (string? Error, List<string> Notes) Check(HexFile hex, ProgramOptions options);

    /// <summary>Erase, write, verify.</summary>
    void Program(HexFile hex, ProgramOptions options, OperationContext context);

    /// <summary>Compare flash to the file without writing anything.</summary>
    void Verify(HexFile hex, OperationContext context);

    /// <summary>Erase the part.</summary>
    void Erase(OperationContext context);

    /// <summary>Start the application.</summary>
    void Run();
}
