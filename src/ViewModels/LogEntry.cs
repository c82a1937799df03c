using System.Windows.Media;
using FirmwareUpdater.Bootloader;

namespace FirmwareUpdater.ViewModels;

/// <summary>One line of the log, coloured by its level.</summary>
public sealed record LogEntry(string Time, string Text, LogLevel Level)
{
    public Brush Brush => Level switch
    {
        LogLevel.Success => Palette.Good,
        LogLevel.Warning => Palette.Warn,
        LogLevel.Error => Palette.Bad,
        _ => Palette.Subtle
    };
}
