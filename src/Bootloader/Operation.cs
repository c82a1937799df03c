namespace FirmwareUpdater.Bootloader;

/// <summary>How a log line is shown.</summary>
public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>Where an operation stands: its phase and how much of it is done, from 0 to 1.</summary>
public sealed record ProgressInfo(string Phase, double Fraction);

/// <summary>What Program does beside writing program memory.</summary>
/// <param name="EraseAll">Erase the whole flash rather than the pages the file uses.</param>
public sealed record ProgramOptions(bool Verify, bool ProgramConfig, bool ProgramEeprom, bool RunAfter, bool EraseAll);

/// <summary>The device did not do what was asked, for example a verify found other data.</summary>
public sealed class OperationFailedException : Exception
{
    public OperationFailedException(string message) : base(message) { }
}

/// <summary>The bootloader does not answer read requests, so nothing can be verified.</summary>
public sealed class ReadBackUnsupportedException : Exception
{
    public ReadBackUnsupportedException() : base("The bootloader cannot read memory back.") { }
}
