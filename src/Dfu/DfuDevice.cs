namespace FirmwareUpdater.Dfu;

/// <summary>Well-known ROM DFU bootloaders.</summary>
public static class KnownDfuBootloaders
{
    /// <summary>STM32 system bootloader.</summary>
    public static readonly Entry Stm32 = new(0x0483, 0xDF11, "STM32 bootloader", "STMicroelectronics");

    /// <summary>Geehy APM32 ROM bootloader.</summary>
    public static readonly Entry Apm32 = new(0x314B, 0x0106, "APM32 bootloader", "Geehy");

    public static readonly Entry[] All = [Stm32, Apm32];

    /// <summary>
    /// Returns null unless both the vendor and product ID match an entry.
    /// </summary>
    public static Entry? Find(ushort vid, ushort pid) =>
        All.FirstOrDefault(e => e.VendorId == vid && e.ProductId == pid);

    /// <summary>
    /// For 0x0483:0xDF11 the hardware ID is "USB\VID_0483&amp;PID_DF11", with each ID as four
    /// uppercase hex digits.
    /// </summary>
    public sealed record Entry(ushort VendorId, ushort ProductId, string Title, string Vendor)
    {
        /// <summary>Windows hardware ID of the device.</summary>
        public string HardwareId => $"USB\\VID_{VendorId:X4}&PID_{ProductId:X4}";
    }
}

/// <summary>What the bootloader reported about itself.</summary>
public sealed record DfuDescriptors(
    ushort VendorId,
    ushort ProductId,
    ushort BcdDevice,
    string Product,
    string Serial,
    byte InterfaceNumber,
    IReadOnlyList<string> AltNames,
    ushort TransferSize,
    ushort DfuVersion);
