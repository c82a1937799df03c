using System.Windows;
using FirmwareUpdater.Bootloader;
using FirmwareUpdater.Dfu;
using FirmwareUpdater.Drivers;
using FirmwareUpdater.Targets;

namespace FirmwareUpdater;

/// <summary>
/// The start. With <see cref="DriverInstaller.Argument"/> the process is the elevated driver
/// install and shows no window; with --simulate NAME it talks to a simulated bootloader.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains(DriverInstaller.Argument))
        {
            Shutdown(DriverInstaller.RunElevated(e.Args));
            return;
        }

        var simulate = Array.IndexOf(e.Args, "--simulate");
        if (simulate >= 0)
        {
            // A name that is no profile leaves the default, the pic18 HID bootloader.
            var name = simulate + 1 < e.Args.Length ? e.Args[simulate + 1] : "";
            DeviceScanner.IncludeSimulated = true;
            if (SimulatedDfu.Profiles.TryGetValue(name, out var dfu)) SimulatedDfu.Profile = dfu;
            else if (SimulatedBootloader.Profiles.TryGetValue(name, out var hid)) SimulatedBootloader.Profile = hid;
        }

        new MainWindow(e.Args).Show();
    }
}
