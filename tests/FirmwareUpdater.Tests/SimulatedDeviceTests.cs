using System.Text;
using FirmwareUpdater.Bootloader;
using FirmwareUpdater.Dfu;
using FirmwareUpdater.Targets;
using Xunit;

namespace FirmwareUpdater.Tests;

/// <summary>
/// The jobs of the window, through DeviceScanner as the window joins them, on the simulated
/// bootloaders. Their state is static, so these tests share one class and run one at a time.
/// </summary>
public sealed class SimulatedDeviceTests
{
    private static readonly ProgramOptions Plain = new(false, false, false, false, false);

    private static List<DeviceEndpoint> Plug(string profile)
    {
        DeviceScanner.IncludeSimulated = true;
        SimulatedDfu.Profile = SimulatedDfu.Profiles.GetValueOrDefault(profile);
        if (SimulatedDfu.Profile is null) SimulatedBootloader.Profile = SimulatedBootloader.Profiles[profile];
        return DeviceScanner.Find();
    }

    private static ITarget Connect(string profile) => DeviceScanner.Open(Assert.Single(Plug(profile)));

    private static ITarget Reconnect() => DeviceScanner.Open(Assert.Single(DeviceScanner.Find()));

    private static OperationContext Context(bool cancelled = false) =>
        new((_, _) => { }, new Progress<ProgressInfo>(), new CancellationToken(cancelled));

    private static byte[] Bytes(int count, int first) => Enumerable.Range(first, count).Select(i => (byte)i).ToArray();

    /// <summary>Writes an Intel HEX file of the blocks (none crossing a 64 KB boundary) and loads it.</summary>
    private static HexFile Hex(params (uint Address, byte[] Data)[] blocks)
    {
        var text = new StringBuilder();
        foreach (var (address, data) in blocks)
        {
            for (var i = 0; i < data.Length; i += 16)
            {
                var at = address + (uint)i;
                text.AppendLine(Record(4, 0, [(byte)(at >> 24), (byte)(at >> 16)]));
                text.AppendLine(Record(0, (ushort)at, data[i..Math.Min(i + 16, data.Length)]));
            }
        }
        text.AppendLine(Record(1, 0, []));
        return HexFile.Load(HexFileTests.Write(".hex", text.ToString()));
    }

    private static string Record(byte type, ushort offset, byte[] data)
    {
        byte[] record = [(byte)data.Length, (byte)(offset >> 8), (byte)offset, type, .. data];
        return ":" + Convert.ToHexString([.. record, (byte)-record.Sum(b => b)]);
    }

    [Theory]
    [InlineData("pic18", "PIC18 – HID bootloader (simulated)", "1.02", 0u, 0x8000u, 0x1000u, "PIC18")]
    [InlineData("pic16", "PIC16 – HID bootloader (simulated)", "1.0 (original)", 0u, 0x4000u, 0x1000u, "PIC16")]
    [InlineData("stm32", "STM32F072", "ROM, DFU 1.1a", 0x08000000u, 0x08020000u, 0x08000000u, "STM32 (STMicroelectronics)")]
    public void ScansAndConnectsToEachProfile(string profile, string name, string version, uint start, uint end, uint appStart, string family)
    {
        using var target = Connect(profile);

        Assert.Equal(name, target.DeviceName);
        Assert.Equal(version, target.BootloaderVersion);
        Assert.Equal(new MemoryLayout(start, end, appStart), target.Layout);
        Assert.Equal(new TargetDetail("Family", family), target.Details[0]);
    }

    [Fact]
    public void ProgramsPic18WithConfigAndEepromThenVerifies()
    {
        var code = Bytes(0x100, 1);
        code[0x16] = 0x05; // application version 2.05, the word at 0x1016
        code[0x17] = 0x02;
        var hex = Hex((0x1000, code), (0x300000, Bytes(14, 0x40)), (0xF00000, Bytes(16, 0x80)));
        using (var target = Connect("pic18"))
        {
            Assert.Contains(new TargetDetail("App version", "none (no application)"), target.Details);
            target.Program(hex, new ProgramOptions(true, true, true, false, false), Context());
            target.Verify(hex, Context());
        }

        using var again = Reconnect();
        Assert.Contains(new TargetDetail("App version", "2.05"), again.Details);
        using var client = new BootloaderClient(new SimulatedBootloader());
        Assert.Equal(Bytes(14, 0x40), client.Read(0x300000, 14));
        Assert.Equal(Bytes(16, 0x80), client.Read(0xF00000, 16));
        Assert.Equal([0x0D, 0x60], client.Read(0x1006, 2)); // the signature, not the file's bytes
    }

    [Fact]
    public void ErasesPic18()
    {
        var hex = Hex((0x1000, Bytes(64, 1)));
        using var target = Connect("pic18");
        target.Program(hex, Plain, Context());

        target.Erase(Context());

        var error = Assert.Throws<OperationFailedException>(() => target.Verify(hex, Context()));
        Assert.Equal("Verify failed at 0x01000: expected 0x01, read 0xFF.", error.Message);
    }

    [Fact]
    public void RunLeavesTheBootloader()
    {
        using var target = Connect("pic18");

        target.Run();

        Assert.Empty(DeviceScanner.Find());
    }

    [Fact]
    public void ProgramsVerifiesErasesAndRunsStm32()
    {
        var hex = Hex((0x08000000, Bytes(3000, 0)), (0x08004000, Bytes(100, 9)));
        using var target = Connect("stm32");

        target.Program(hex, new ProgramOptions(true, false, false, false, false), Context());
        target.Verify(hex, Context());
        target.Erase(Context());
        var error = Assert.Throws<OperationFailedException>(() => target.Verify(hex, Context()));
        Assert.Equal("Verify failed at 0x08000000: expected 0x00, read 0xFF.", error.Message);
        target.Run();

        Assert.Empty(DeviceScanner.Find());
    }

    [Fact]
    public void Stm32EraseAllAloneClearsPagesTheFileDoesNotUse()
    {
        var other = Hex((0x08010000, Bytes(16, 1)));
        var hex = Hex((0x08000000, Bytes(16, 1)));
        using var target = Connect("stm32");
        target.Program(other, Plain, Context());

        target.Program(hex, Plain, Context());
        target.Verify(other, Context());
        target.Program(hex, Plain with { EraseAll = true }, Context());

        Assert.Throws<OperationFailedException>(() => target.Verify(other, Context()));
    }

    [Fact]
    public void Apm32NeedsADriverUntilItIsInstalled()
    {
        var endpoint = Assert.Single(Plug("apm32"));
        Assert.Equal(EndpointKind.DfuNoDriver, endpoint.Kind);
        Assert.Throws<InvalidOperationException>(() => DeviceScanner.Open(endpoint));

        SimulatedDfu.DriverInstalled = true;

        using var target = Reconnect();
        Assert.Equal("APM32F072", target.DeviceName);
    }

    [Fact]
    public void Pic16IsProgrammedButCannotBeVerified()
    {
        var hex = Hex((0x1000, [0x12, 0x30, 0x34, 0x12]), (0x1000E, [0xA4, 0x3F]));
        using var target = Connect("pic16");

        Assert.Throws<ReadBackUnsupportedException>(() => target.Program(hex, new ProgramOptions(true, true, false, false, false), Context()));
    }

    [Theory]
    [InlineData("pic18", "The file has code below 0x1000, inside the bootloader.", 0x0800u, 0x1000u)]
    [InlineData("pic18", "The file has no data for this device's program memory.", 0x300000u)]
    [InlineData("stm32", "The firmware is larger than this chip's flash (128 KB)", 0x08000000u, 0x08020000u)]
    [InlineData("stm32", "The file has no data for this chip's flash (0x08000000 – 0x0801FFFF).", 0x1FFFF800u)]
    public void CheckRefusesFilesThatDoNotFitThePart(string profile, string expected, params uint[] addresses)
    {
        using var target = Connect(profile);

        var (error, _) = target.Check(Hex(addresses.Select(a => (a, new byte[] { 1, 2 })).ToArray()), Plain);

        Assert.StartsWith(expected, error);
    }

    [Fact]
    public void DfuErrTargetGetsTheReadProtectionHint()
    {
        DeviceScanner.IncludeSimulated = true;
        // A part with less flash than its interface string describes.
        SimulatedDfu.Profile = SimulatedDfu.Profiles["stm32"] with { FlashSize = 64 * 1024 };
        using var target = Reconnect();

        var error = Assert.Throws<DfuException>(() => target.Program(Hex((0x08010000, [1, 2])), Plain, Context()));

        Assert.StartsWith("Erase page 0x08010000: the target memory is not supported (errTARGET). The chip may be read-protected (RDP)", error.Message);
        target.Program(Hex((0x08000000, [1, 2])), Plain, Context()); // the error state was cleared
    }

    [Fact]
    public void CancelledProgramLeavesTheApplicationUnmarked()
    {
        using var target = Connect("pic18");

        Assert.Throws<OperationCanceledException>(() => target.Program(Hex((0x1000, [1, 2])), Plain, Context(cancelled: true)));

        using var client = new BootloaderClient(new SimulatedBootloader());
        Assert.Equal([0xFF, 0xFF], client.Read(0x1006, 2));
    }
}
