/*
 * Wraps a BootloaderClient that talks to a real HID device or to SimulatedBootloader, and exposes
 * it as an ITarget. Open queries the device once and keeps the result. It accepts the device only
 * when it reports a main program region. Layout and Details are built from that query. Program,
 * Verify and Erase each build a new Programmer that shares the client and device info but uses the
 * log, progress and cancellation of the calling context.
 */
using FirmwareUpdater.Bootloader;

namespace FirmwareUpdater.Targets;

/// <summary>The classic HID bootloader. Everything here is what that protocol can do, no more.</summary>
public sealed class HidTarget : ITarget
{
    readonly BootloaderClient _client;
    readonly DeviceInfo _device;

    HidTarget(BootloaderClient client, DeviceInfo device)
    {
        _client = client;
        _device = device;
        var region = device.MainProgramRegion;
        // Start is 0 and the application begins at the main region's address; a region at 0x1000
        // ending at 0x8000 gives AppLength 0x7000.
        Layout = new MemoryLayout(0, region.End, region.Address);
    }

    public static HidTarget Open(DeviceEndpoint endpoint)
    {
        // A simulated endpoint ignores Path.
        IBootloaderTransport transport = endpoint.Simulated
            ? new SimulatedBootloader()
            : new HidTransport(endpoint.Path);
        var client = new BootloaderClient(transport);
        try
        {
            var device = client.Query();
            // The constructor and Details dereference MainProgramRegion, so a device without one
            // is rejected here.
            if (device.MainProgramRegion is null)
                throw new InvalidOperationException("The bootloader reported no program memory.");
            return new HidTarget(client, device);
        }
        catch
        {
            // Closes the transport when Query fails or the device is rejected, then rethrows the
            // original exception unchanged.
            client.Dispose();
            throw;
        }
    }

    public string DeviceName => _device.DeviceName;

    public string BootloaderVersion => _device.Extended?.BootloaderVersion ?? "1.0 (original)";

    public MemoryLayout Layout { get; }

    public bool HasConfigBits => _device.ConfigRegion is not null;

    public bool HasEeprom => _device.EepromRegion is not null;

    public bool CanEraseAll => false;

    public IReadOnlyList<TargetDetail> Details
    {
        get
        {
            var region = _device.MainProgramRegion;
            return new[]
            {
                new TargetDetail("Family", _device.FamilyName),
                new TargetDetail("Application", $"0x{region.Address:X4} – 0x{region.End - 1:X4}  ({region.Length / 1024.0:0.#} KB)"),
                new TargetDetail("Config bits", _device.ConfigRegion is { } c ? $"0x{c.Address:X} ({c.Length} bytes)" : "-"),
                new TargetDetail("App version", _device.Extended?.ApplicationVersion ?? "-"),
                new TargetDetail("Safe update", _device.Extended is not null ? "Yes: the application runs only after a good write" : "No"),
                new TargetDetail("Transfer", $"{_device.BytesPerPacket} bytes per packet" +
                    (_device.Extended is { } e ? $", {e.ErasePageSize}-byte erase pages" : "")),
            };
        }
    }

    public int CodeBytes(HexFile hex) =>
        _device.ProgramRegions.Sum(r => hex.CountIn(r.Address, r.Length));

    public (string? Error, List<string> Notes) Check(HexFile hex, ProgramOptions options) =>
        Programmer.Check(hex, _device, options);

    Programmer Create(OperationContext c) => new(_client, _device, c.Log, c.Progress, c.Cancel);

    public void Program(HexFile hex, ProgramOptions options, OperationContext context) =>
        Create(context).Program(hex, options);

    public void Verify(HexFile hex, OperationContext context) => Create(context).Verify(hex);

    public void Erase(OperationContext context) => Create(context).Erase();

    /// <summary>
    /// Starting the application is done by resetting through the bootloader.
    /// </summary>
    public void Run() => _client.Reset();

    public void Dispose() => _client.Dispose();
}
