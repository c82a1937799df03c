namespace FirmwareUpdater.Targets;

/// <summary>
/// Which kind of endpoint a scan found. HID and DfuSe are different protocols over different
/// transports: the window only ever holds one of these and drives it through <see cref="ITarget"/>.
/// </summary>
public enum EndpointKind
{
    Hid,
    /// <summary>
    /// Path is a WinUSB interface path, or the simulated DFU path.
    /// </summary>
    Dfu,

    /// <summary>A DFU bootloader with no WinUSB driver bound. Path is the instance ID.</summary>
    DfuNoDriver,
}

/// <param name="Title">What the list shows, for example "STM32 DfuSe" or "HID bootloader".</param>
/// <param name="HardwareId">The known DFU bootloader's hardware ID; empty for HID bootloaders.</param>
public sealed record DeviceEndpoint(EndpointKind Kind, string Path, bool Simulated, string Title, string HardwareId = "");
