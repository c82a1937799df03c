using System.Windows.Media;

namespace FirmwareUpdater.ViewModels;

/// <summary>One cell of the fragmentation map. The colour is resolved on the
/// fly from the cell kind: blue = used, purple = bootloader.</summary>
public sealed record MapCell(MapCellKind Kind, string ToolTip)
{
    /// <summary>
    /// Empty and undefined kind values fall to the default arm.
    /// </summary>
    public Brush Brush => Kind switch
    {
        MapCellKind.Bootloader => Palette.Bootloader,
        MapCellKind.Used => Palette.Accent,
        MapCellKind.Outside => Palette.Bad,
        _ => Palette.Empty
    };
}

/// <summary>Shared brushes. Frozen, so that binding never stalls the UI.</summary>
internal static class Palette
{
    private static Brush Freeze(string color)
    {
        // A malformed string throws here and fails static initialisation of the whole class.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Frozen brushes can be shared by every cell and read from any thread; changing one later
        // throws.
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Good = Freeze("#2BC48A");
    public static readonly Brush Warn = Freeze("#F5A524");
    public static readonly Brush Bad = Freeze("#F2555A");
    public static readonly Brush Subtle = Freeze("#B4BACA");
    public static readonly Brush Accent = Freeze("#4F8CFF");
    public static readonly Brush Bootloader = Freeze("#7A5BD6");
    public static readonly Brush Empty = Freeze("#262B38");
}

/// <summary>What a map cell holds: free or used application memory, the bootloader's area, or file data inside it.</summary>
public enum MapCellKind
{
    Free,
    Used,
    Bootloader,
    Outside,
}
