using System.IO;
using FirmwareUpdater.Bootloader;
using Xunit;

namespace FirmwareUpdater.Tests;

public sealed class HexFileTests
{
    internal static string Write(string extension, string text)
    {
        var path = Path.Combine(Path.GetTempPath(), $"firmware-{Guid.NewGuid():N}{extension}");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Data records with an extended linear and an extended segment address, a start address (05) and the end.</summary>
    [Fact]
    public void LoadsIntelHexAndBinaryFiles()
    {
        var hex = HexFile.Load(Write(".hex", """
            :020000040030CA
            :0400000001020304F2
            :020000021000EC
            :02000200AABB97
            :0400000500001000E7
            :00000001FF
            :0100000099FF
            """));

        Assert.False(hex.IsBinary);
        Assert.Equal(6, hex.ByteCount);
        Assert.Equal(0x10002u, hex.MinAddress);
        Assert.Equal(0x300003u, hex.MaxAddress);
        Assert.Equal([(0x10002u, 2u), (0x300000u, 4u)], hex.Runs());
        Assert.Equal(3, hex.CountIn(0x300001, 0xFFFFFFFF));
        Assert.True(hex.TryGet(0x10003, out var value));
        Assert.Equal(0xBB, value);

        var binaryPath = Path.ChangeExtension(Write(".tmp", ""), ".bin");
        File.WriteAllBytes(binaryPath, [1, 2, 3]);
        var binary = HexFile.Load(binaryPath);
        Assert.True(binary.IsBinary);
        Assert.Equal(0x08000000u, binary.MinAddress);
        Assert.Equal(File.GetLastWriteTimeUtc(binaryPath), binary.LastWriteTimeUtc);
        Assert.Equal([0x08000000u, 0x08000001u, 0x08000002u], binary.Data.Keys);
    }

    [Theory]
    [InlineData(":0400000001020304F2\n:0100000099FE\n", "Line 2: wrong checksum.")]
    [InlineData(":0400000001020304F2\n0100000099FF\n", "Line 2 is not an Intel HEX record.")]
    [InlineData(":0300000001020304F2\n", "Line 1 is not an Intel HEX record.")]
    [InlineData(":020000040800F2\n:00000001FF\n", "The file holds no data.")]
    [InlineData(":010000069960\n", "Line 1: unknown record type 06.")]
    public void RefusesMalformedFiles(string text, string message)
    {
        var error = Assert.Throws<InvalidDataException>(() => HexFile.Load(Write(".hex", text)));
        Assert.Equal(message, error.Message);
    }
}
