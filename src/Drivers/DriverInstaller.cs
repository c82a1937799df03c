/*
 * Installs a driver package carried as embedded resources, splitting the work between the normal
 * process and an elevated copy of itself. InstallAsync starts the same executable with the runas
 * verb, passing the switch, a temporary result-file path and the hardware ID. It then reads the
 * message that RunElevated wrote to that file and takes success from the exit code. In the
 * elevated process, Install extracts the INF and catalog to a temporary folder and copies the
 * package into the OEM store with SetupCopyOEMInfW. When a hardware ID is given, it also applies
 * the package to matching devices that are present.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace FirmwareUpdater.Drivers;

/// <summary>
/// Installs the signed driver package that is embedded in the executable.
///
/// The installation needs administrator rights, so the program restarts
/// itself elevated with the switch in <see cref="Argument"/>.
/// </summary>
public static class DriverInstaller
{
    public const string Argument = "--install-driver";

    private const string InfResource = "Driver.inf";
    private const string CatResource = "Driver.cat";
    private const string InfName = "FirmwareUpdaterDfu.inf";
    private const string CatName = "FirmwareUpdaterDfu.cat";

    /// <summary>
    /// These are Windows SDK values: SPOST_PATH tells SetupCopyOEMInfW that the source is a path,
    /// and INSTALLFLAG_FORCE installs the driver even when the current one is a better match.
    /// </summary>
    private const int SPOST_PATH = 1;
    private const int INSTALLFLAG_FORCE = 0x0001;
    private const int ERROR_NO_SUCH_DEVINST = unchecked((int)0xE000020B);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupCopyOEMInfW(string sourceInf, string? mediaLocation, int mediaType, int copyStyle, StringBuilder destinationInf, int destinationSize, out int requiredSize, IntPtr destinationFilePart);

    [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr parent, string hardwareId, string infPath, int flags, out bool rebootRequired);

    /// <summary>Whether this build carries the signed package.</summary>
    public static bool PackageAvailable =>
        Assembly.GetExecutingAssembly().GetManifestResourceInfo(CatResource) is not null &&
        Assembly.GetExecutingAssembly().GetManifestResourceInfo(InfResource) is not null;

    /// <summary>
    /// Installs the package by re-starting this program elevated with
    /// <see cref="Argument"/> and reading back its result.
    /// </summary>
    public static async Task<(bool Ok, string Message)> InstallAsync(string hardwareId)
    {
        if (!PackageAvailable)
        {
            return (false, "This build has no signed driver package (build it with Release.ps1).");
        }

        // A fresh file name per call keeps an earlier or parallel run from supplying a stale
        // message; the finally block deletes the file.
        var resultFile = Path.Combine(Path.GetTempPath(), $"FirmwareUpdaterDriver-{Guid.NewGuid():N}.txt");
        try
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // The order matters, because RunElevated reads the result file and the hardware ID as
            // the two arguments after the switch.
            startInfo.ArgumentList.Add(Argument);
            startInfo.ArgumentList.Add(resultFile);
            startInfo.ArgumentList.Add(hardwareId);

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The installer did not start.");
            await process.WaitForExitAsync();

            // A missing or empty message file falls back to a generic text, so the exit code alone
            // decides success; exit code 3 with no file reports "code 3".
            var message = File.Exists(resultFile) ? await File.ReadAllTextAsync(resultFile) : "";
            return process.ExitCode == 0
                ? (true, message.Length > 0 ? message : "Driver installed.")
                : (false, message.Length > 0 ? message : $"The driver installation failed (code {process.ExitCode}).");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            // Process.Start raises this error when the elevation prompt is declined.
            return (false, "The driver was not installed: administrator permission was refused.");
        }
        finally
        {
            try
            {
                File.Delete(resultFile);
            }
            catch
            {
                // A temporary file left behind is not worth reporting.
            }
        }
    }

    /// <summary>
    /// The elevated half: places the signed package in the OEM store and makes
    /// Windows install it on the waiting device.
    /// </summary>
    /// <returns>Process exit code: 0 on success.</returns>
    public static int RunElevated(string[] args)
    {
        var index = Array.IndexOf(args, Argument);
        // Missing arguments become empty strings: no result file is then written, and an empty
        // hardware ID skips the device update in Install.
        string resultFile = index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
        string hardwareId = index >= 0 && index + 2 < args.Length ? args[index + 2] : "";
        int code;
        string message;
        try
        {
            (code, message) = Install(hardwareId);
        }
        catch (Exception ex)
        {
            message = "The driver installation failed: " + ex.Message;
            // Exit codes are 0 for success, 2 for an unexpected exception, 3 when the package is
            // rejected and 4 when the package is stored but not applied to the device.
            code = 2;
        }

        try
        {
            if (resultFile.Length > 0)
            {
                File.WriteAllText(resultFile, message);
            }
        }
        catch
        {
            // The exit code still answers the question.
        }
        return code;
    }

    private static (int Code, string Message) Install(string hardwareId)
    {
        // A unique subfolder keeps parallel installs from overwriting each other's INF and
        // catalog.
        var folder = Path.Combine(Path.GetTempPath(), "FirmwareUpdaterDriver", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var inf = Path.Combine(folder, InfName);
            Extract(InfResource, inf);
            // The catalog is written next to the INF, so both sit in the folder handed to
            // SetupCopyOEMInfW.
            Extract(CatResource, Path.Combine(folder, CatName));

            var destination = new StringBuilder(260);
            if (!SetupCopyOEMInfW(inf, null, SPOST_PATH, 0, destination, destination.Capacity, out _, IntPtr.Zero))
            {
                var error = Marshal.GetLastWin32Error();
                return (3, "Windows did not accept the driver package: " + Describe(error));
            }

            var reboot = false;
            // With no hardware ID only the store copy is done and reboot stays false; otherwise
            // the driver is forced onto the matching devices that are present.
            if (hardwareId.Length > 0 && !UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, hardwareId, inf, INSTALLFLAG_FORCE, out reboot))
            {
                var error = Marshal.GetLastWin32Error();
                // The package is in the store and will be applied to the
                // device as soon as it arrives; that is not a failure.
                if (error != ERROR_NO_SUCH_DEVINST)
                {
                    return (4, "The driver is ready but could not be installed on the device: " + Describe(error) + " Unplug and replug it.");
                }
                // ERROR_NO_SUCH_DEVINST means no matching device is connected, so the user is told
                // to plug it in.
                return (0, "Driver installed. Plug the device in (in bootloader mode).");
            }

            return (0, reboot ? "Driver installed. Windows asks for a restart before it is used." : "Driver installed.");
        }
        finally
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch
            {
                // The temporary directory is cleaned up eventually.
            }
        }
    }

    private static void Extract(string resource, string path)
    {
        // A missing resource raises FileNotFoundException, which RunElevated turns into exit code
        // 2.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource) ?? throw new FileNotFoundException("The driver file " + resource + " is missing from this build.");
        using var destination = File.Create(path);
        stream.CopyTo(destination);
    }

    /// <summary>
    /// Known signature and trust codes get plain explanations; any other code gets the system
    /// message followed by its hex value, such as "(0x00000002).".
    /// </summary>
    private static string Describe(int error) => error switch
    {
        unchecked((int)0x800B0109) or unchecked((int)0xE000022F) => "the package signature is not trusted.",
        unchecked((int)0xE0000242) => "the publisher is not trusted (the installation was declined).",
        unchecked((int)0xE0000247) => "the package is not signed (build it with Release.ps1).",
        5 => "access denied (administrator rights are needed).", // ERROR_ACCESS_DENIED
        _ => new System.ComponentModel.Win32Exception(error).Message + $" (0x{error:X8})."
    };
}
