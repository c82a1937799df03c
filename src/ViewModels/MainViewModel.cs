/*
 * Finds a device in bootloader mode, connects to it, loads a firmware file and runs program,
 * verify, erase and run operations on it for a WPF window. A one-second timer, and a 300 ms timer
 * restarted by device-change notifications, call Scan. Scan picks an endpoint from DeviceScanner
 * and either shows the driver panel or connects on a worker thread with a retry budget. Loading a
 * file or changing an option reruns the target's checks and rebuilds the memory map. RunAsync
 * marks the model busy, which blocks scanning and the commands, runs the operation off the UI
 * thread and marshals log lines back through the dispatcher.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using FirmwareUpdater.Bootloader;
using FirmwareUpdater.Dfu;
using FirmwareUpdater.Drivers;
using FirmwareUpdater.Targets;

namespace FirmwareUpdater.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Number of cells the flash map is split into; BuildMap gives any remainder to the last cell.
    /// </summary>
    private const int MapCells = 96;
    /// <summary>
    /// Failed connects allowed on the same endpoint before Scan stops retrying it; counted in
    /// _failures against _failedEndpoint.
    /// </summary>
    private const int ConnectAttempts = 3;

    /// <summary>
    /// Option toggles are saved here as indented JSON; SaveSettings creates the folder first.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalriDor", "FirmwareUpdater", "settings.json");

    private readonly DispatcherTimer _scanTimer;
    /// <summary>
    /// Works as a one-shot: its handler stops it before scanning, so a burst of device-change
    /// notifications ends in a single Scan 300 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _rescanTimer;
    /// <summary>
    /// Captured at construction, so an Application must already exist; worker-thread code uses it
    /// to reach the log, the options and the flags.
    /// </summary>
    private readonly Dispatcher _dispatcher = Application.Current.Dispatcher;

    public ObservableCollection<LogEntry> Log { get; } = new();
    public ObservableCollection<MapCell> Map { get; } = new();
    public ObservableCollection<string> HexNotes { get; } = new();

    private Settings _settings = new();
    /// <summary>
    /// The connected endpoint, the endpoint shown in the driver panel, or one parked after its last
    /// allowed failure so that Scan sees no change and stops reconnecting.
    /// </summary>
    private DeviceEndpoint? _endpoint;
    private DeviceEndpoint? _failedEndpoint;
    private int _failures;
    /// <summary>
    /// Set by OnDeviceChange when the current endpoint's path is removed, so the next Scan
    /// disconnects even if it finds an endpoint equal to the current one.
    /// </summary>
    private bool _endpointRemoved;
    private ITarget? _target;
    private HexFile? _hex;
    /// <summary>
    /// _expectDisconnect makes the next disconnect log as success after a Run; _unresponsive
    /// disables operations until the device reconnects.
    /// </summary>
    private bool _busy, _expectDisconnect, _connecting, _unresponsive, _installingDriver;
    private double _progress;
    private string _phase = "", _resultText = "", _resultState = "", _hexError = "";
    private bool _verify = true, _runAfter = true, _programConfig, _programEeprom, _eraseAll;
    private CancellationTokenSource? _cancel;

    public MainViewModel()
    {
        // CanExecute lambdas are re-evaluated when CommandManager.InvalidateRequerySuggested is
        // raised, which the state setters and refresh methods do.
        BrowseCommand = new(Browse, () => !IsBusy);
        // The null-forgiving _hex is covered by CanExecute, which requires a loaded file.
        ReloadCommand = new(() => LoadHex(_hex!.Path), () => !IsBusy && _hex is not null);
        ProgramCommand = new(() => RunAsync("Program", ProgramOperation), () => CanOperate && HexUsable);
        VerifyCommand = new(() => RunAsync("Verify", VerifyOperation), () => CanOperate && HexUsable);
        EraseCommand = new(() => RunAsync("Erase", EraseOperation), () => CanOperate);
        RunAppCommand = new(() => RunAsync("Run", RunOperation), () => CanOperate);
        CancelCommand = new(() => _cancel?.Cancel(), () => IsBusy);
        ClearLogCommand = new(Log.Clear, () => Log.Count > 0);
        InstallDriverCommand = new(() => _ = InstallDriverAsync(), () => NeedsDriver && !_installingDriver);

        _scanTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => Scan(), _dispatcher);
        _rescanTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background,
            (_, _) => { _rescanTimer.Stop(); Scan(); }, _dispatcher);
        // This DispatcherTimer constructor starts the timer, so the rescan timer is stopped here
        // and only runs after OnDeviceChange restarts it.
        _rescanTimer.Stop();

        // Fills the option fields directly, bypassing the setters so loading neither saves nor
        // reruns checks; BuildMap then shows a guessed layout before any device is found.
        LoadSettings();
        BuildMap();
    }

    public RelayCommand BrowseCommand { get; }
    public RelayCommand ReloadCommand { get; }
    public RelayCommand ProgramCommand { get; }
    public RelayCommand VerifyCommand { get; }
    public RelayCommand EraseCommand { get; }
    public RelayCommand RunAppCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ClearLogCommand { get; }
    public RelayCommand InstallDriverCommand { get; }

    // ——— State ———

    public bool IsConnected => _target is not null;
    /// <summary>
    /// True only while no target is connected and the endpoint found lacks a driver; this state
    /// drives the driver panel and InstallDriverCommand.
    /// </summary>
    public bool NeedsDriver => _target is null && _endpoint?.Kind == EndpointKind.DfuNoDriver;
    public bool IsInstallingDriver
    {
        get => _installingDriver;
        private set { if (SetField(ref _installingDriver, value)) CommandManager.InvalidateRequerySuggested(); }
    }
    public bool ShowWaitingHint => !IsConnected && !NeedsDriver;
    public bool IsBusy
    {
        get => _busy;
        private set { if (SetField(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); }
    }
    /// <summary>
    /// Also false after a read-back failure, until a reconnect clears _unresponsive.
    /// </summary>
    private bool CanOperate => IsConnected && !IsBusy && !_unresponsive;
    /// <summary>
    /// HexError is only set when a target is connected, so without a device any loaded file counts
    /// as usable; CanOperate still blocks the commands then.
    /// </summary>
    private bool HexUsable => _hex is not null && string.IsNullOrEmpty(_hexError);

    // ——— Device ———

    public string ConnectionText => IsConnected
        ? (_endpoint?.Simulated == true ? $"Bootloader connected (simulated {SimulatedTitle})" : "Bootloader connected")
        : NeedsDriver ? "USB driver needed" : "Waiting for a device in bootloader mode";

    /// <summary>
    /// Uses the simulated DFU profile's title when one is set, otherwise the simulated
    /// bootloader's.
    /// </summary>
    private static string SimulatedTitle =>
        SimulatedDfu.Profile?.Title ?? SimulatedBootloader.Profile.Title;
    /// <summary>
    /// _endpoint is non-null whenever NeedsDriver is true.
    /// </summary>
    public string DeviceName => _target?.DeviceName ?? (NeedsDriver ? _endpoint!.Title : "No device");
    public string BootloaderVersionText => _target?.BootloaderVersion ?? "-";
    public IReadOnlyList<TargetDetail> Details => _target?.Details ?? Array.Empty<TargetDetail>();

    // ——— Firmware file ———

    public bool HasHex => _hex is not null;
    public string HexName => _hex is null ? "No firmware file" : Path.GetFileName(_hex.Path);
    public string HexFolder => _hex is null ? "Drop a .hex or .bin file here, or click Browse" : Path.GetDirectoryName(_hex.Path) ?? "";

    public string HexSummary
    {
        get
        {
            if (_hex == null) return "";
            // The target decides how many bytes count as code; without a device every byte in the
            // file counts.
            int code = _target?.CodeBytes(_hex) ?? _hex.ByteCount;
            string area = _target == null ? "" : _target.Layout.AppStart > _target.Layout.Start ? "application area" : "flash";
            // Example: 12288 bytes of code in an application area of 24576 bytes gives " (50% of
            // the application area)".
            string of = _target == null ? "" : $" ({100.0 * code / _target.Layout.AppLength:0}% of the {area})";
            string what = _hex.IsBinary ? "binary file, " : "";
            return $"{what}{code:N0} bytes of code{of}   ·   built {_hex.LastWriteTimeUtc.ToLocalTime():d MMM yyyy HH:mm}";
        }
    }

    public string HexError { get => _hexError; private set => SetField(ref _hexError, value); }

    public bool Verify
    {
        get => _verify;
        // Persists only when SetField reports a change, so setting the same value writes nothing.
        set { if (SetField(ref _verify, value)) SaveSettings(); }
    }

    public bool RunAfter
    {
        get => _runAfter;
        set { if (SetField(ref _runAfter, value)) SaveSettings(); }
    }

    public bool ProgramConfig
    {
        get => _programConfig;
        // The three options below also reach Options, so the target's checks are rerun when they
        // change.
        set { if (SetField(ref _programConfig, value)) { SaveSettings(); RefreshHexChecks(); } }
    }

    public bool ProgramEeprom
    {
        get => _programEeprom;
        set { if (SetField(ref _programEeprom, value)) { SaveSettings(); RefreshHexChecks(); } }
    }

    public bool EraseAll
    {
        get => _eraseAll;
        set { if (SetField(ref _eraseAll, value)) { SaveSettings(); RefreshHexChecks(); } }
    }

    public bool HasConfigBits => _target?.HasConfigBits == true;
    public bool HasEeprom => _target?.HasEeprom == true;
    public bool CanEraseAll => _target?.CanEraseAll == true;

    // ——— Progress ———

    public string Phase { get => _phase; private set => SetField(ref _phase, value); }
    public double Progress { get => _progress; private set => SetField(ref _progress, value); }
    public string ResultText { get => _resultText; private set => SetField(ref _resultText, value); }
    public string ResultState { get => _resultState; private set => SetField(ref _resultState, value); }

    // ——— Start / close ———

    public void Start(string[] args)
    {
        AddLog(LogLevel.Info, "Put the board in bootloader mode: link the PROG pads with a paper clip (or hold the PROG button) while plugging it in.");
        // Takes the first argument that is not a "--" switch and names an existing file.
        string? fromArgs = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a));
        if (!string.IsNullOrEmpty(fromArgs) && File.Exists(fromArgs))
            LoadHex(fromArgs);
        // Scans at once rather than waiting for the first timer tick.
        Scan();
        _scanTimer.Start();
    }

    public bool ConfirmClose()
    {
        // Only asks while an operation is running; otherwise closing needs no confirmation.
        if (!IsBusy) return true;
        return MessageBox.Show(
                   "The device is being programmed. Closing now leaves it without a working application (it stays in bootloader mode, so you can program it again).\n\nClose anyway?",
                   "Firmware Updater", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    public void Shutdown()
    {
        // Timers stop first so no Scan can start while the operation is being cancelled.
        _scanTimer.Stop();
        _rescanTimer.Stop();
        _cancel?.Cancel();
        // During an operation the worker thread still uses the target after the cancel, so it is
        // not disposed under it; the process's exit closes its handles.
        if (!IsBusy) _target?.Dispose();
    }

    // ——— Connection ———

    public void OnDeviceChange(bool removed, string? path)
    {
        // Paths compare case-insensitively; both arrivals and removals restart the rescan delay.
        if (removed && path is not null)
        {
            if (_endpoint is not null && string.Equals(path, _endpoint.Path, StringComparison.OrdinalIgnoreCase))
                _endpointRemoved = true;
            if (_failedEndpoint is not null && string.Equals(path, _failedEndpoint.Path, StringComparison.OrdinalIgnoreCase))
                _failedEndpoint = null; // a replug gets a fresh retry budget
        }
        // Stop then Start resets the 300 ms delay instead of letting an earlier one run out.
        _rescanTimer.Stop();
        _rescanTimer.Start();
    }

    private void Scan()
    {
        // Skipped while an operation, a connect or a driver install is running, so the target and
        // endpoint are not swapped under them.
        if (IsBusy || _connecting || IsInstallingDriver) return;

        List<DeviceEndpoint> endpoints = DeviceScanner.Find();
        // A driver-less endpoint is picked only when every endpoint found lacks a driver.
        var found = endpoints.FirstOrDefault(e => e.Kind != EndpointKind.DfuNoDriver) // driver note only if nothing is usable
                    ?? endpoints.FirstOrDefault();
        bool removed = _endpointRemoved;
        _endpointRemoved = false;
        if (found is null) _failedEndpoint = null; // unplugged or left bootloader: fresh retries next time

        // Nothing changed; this is also how a parked endpoint stops retrying, since it equals
        // _endpoint on every later scan.
        if (found == _endpoint && !removed) return;

        // Drops the previous state even when there was no target, such as a driver panel or a
        // parked endpoint; Disconnect logs only for a real target.
        if (_endpoint is not null)
            Disconnect(_expectDisconnect ? "The device left the bootloader and is starting its application." : "Bootloader disconnected.",
                _expectDisconnect ? LogLevel.Success : LogLevel.Warning);
        if (found is null) return;

        if (found.Kind == EndpointKind.DfuNoDriver)
        {
            _endpoint = found; // the UI shows the driver panel
            AddLog(LogLevel.Warning, $"{found.Title} found, but Windows has no USB driver for it. Click \"Install USB driver\".");
            OnDeviceChanged();
        }
        else _ = ConnectAsync(found);
    }

    private async Task ConnectAsync(DeviceEndpoint endpoint)
    {
        // Blocks Scan while Open runs on a worker thread; the await resumes on the UI thread, so
        // the fields below are set there.
        _connecting = true;
        try
        {
            ITarget target = await Task.Run(() => DeviceScanner.Open(endpoint));
            _endpoint = endpoint;
            _target = target;
            _failedEndpoint = null;
            _expectDisconnect = false;
            _unresponsive = false;
            MemoryLayout layout = target.Layout;
            // The end shown is End - 1, the last address; the size is AppLength in KB with one
            // optional decimal.
            AddLog(LogLevel.Success,
                $"Bootloader found: {target.DeviceName}, " +
                $"{(layout.AppStart > layout.Start ? "application area" : "flash")} 0x{layout.AppStart:X4} – 0x{layout.End - 1:X4}" +
                $"  ({layout.AppLength / 1024.0:0.#} KB).");
            OnDeviceChanged();
        }
        catch (Exception ex)
        {
            // A repeat failure on the same endpoint adds one, any other endpoint restarts at 1;
            // the third failure in a row reaches ConnectAttempts and parks the endpoint.
            _failures = endpoint == _failedEndpoint ? _failures + 1 : 1;
            _failedEndpoint = endpoint;
            if (_failures < ConnectAttempts)
                AddLog(LogLevel.Info, $"Cannot talk to the bootloader yet ({ex.Message}). Retrying...");
            else
            {
                AddLog(LogLevel.Error, $"Cannot talk to the bootloader: {ex.Message}");
                // While parked, Scan sees no change; a removal or an empty scan clears
                // _failedEndpoint so a replug starts counting from 1.
                _endpoint = endpoint; // stop retrying until the device leaves; unplug and replug to retry
            }
            OnDeviceChanged();
        }
        finally
        {
            _connecting = false;
        }
    }

    private void Disconnect(string message, LogLevel level)
    {
        // had is read after Dispose but from the still-set reference, so it reflects whether a
        // target existed.
        _target?.Dispose();
        bool had = _target is not null;
        _target = null;
        _endpoint = null;
        _expectDisconnect = false;
        _unresponsive = false;
        // Only a real target logs the message, so dropping a driver panel or parked endpoint is
        // silent.
        if (had) AddLog(level, message);
        OnDeviceChanged();
    }

    private void OnDeviceChanged()
    {
        // Raises a change for every property that reads _target or _endpoint, so the whole device
        // panel refreshes.
        foreach (string p in new[] { nameof(IsConnected), nameof(NeedsDriver), nameof(ShowWaitingHint), nameof(ConnectionText),
            nameof(DeviceName), nameof(BootloaderVersionText), nameof(Details), nameof(HasConfigBits), nameof(HasEeprom),
            nameof(CanEraseAll), nameof(HexSummary), nameof(HasBootloaderArea) })
            OnPropertyChanged(p);
        RefreshHexChecks();
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task InstallDriverAsync()
    {
        // Captured so the install works on the endpoint shown when the button was clicked.
        DeviceEndpoint? endpoint = _endpoint;
        if (endpoint?.Kind != EndpointKind.DfuNoDriver) return;

        // The setter re-queries commands, disabling the install button; Scan also returns early
        // while this is set.
        IsInstallingDriver = true;
        AddLog(LogLevel.Info,
            "Installing the USB driver: accept the administrator prompt; Windows then asks once whether to install device software from the publisher.");
        try
        {
            bool ok;
            string message;
            if (endpoint.Simulated)
            {
                await Task.Delay(1500);
                SimulatedDfu.DriverInstalled = true;
                ok = true;
                message = "Driver installed (simulated).";
            }
            else (ok, message) = await DriverInstaller.InstallAsync(endpoint.HardwareId);

            AddLog(ok ? LogLevel.Success : LogLevel.Error, message);
            // The alternative hint is chosen by whether the hardware ID contains that text.
            if (!ok)
                AddLog(LogLevel.Info, endpoint.HardwareId.Contains("0483")
                    ? "Alternatively install STM32CubeProgrammer from st.com: it installs ST's driver for this bootloader."
                    : "Alternatively install the WinUSB driver for \"APM32 DFU ISP Mode\" with Zadig (zadig.akeo.ie).");
        }
        finally
        {
            IsInstallingDriver = false;
            // Clearing the endpoint makes the Scan below treat the device as newly found, so it
            // connects if the driver now works or shows the panel again.
            _endpoint = null; // detected afresh through the normal path
            OnDeviceChanged();
            Scan();
        }
    }

    // ——— Firmware file ———

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open firmware",
            Filter = "Firmware (*.hex, *.bin)|*.hex;*.bin|All files (*.*)|*.*",
            InitialDirectory = _hex is not null ? Path.GetDirectoryName(_hex.Path) : null
        };
        if (dialog.ShowDialog() == true) LoadHex(dialog.FileName);
    }

    /// <summary>
    /// On failure the previously loaded file stays and false is returned; on success the file
    /// properties are raised and checks and map are rebuilt.
    /// </summary>
    public bool LoadHex(string path)
    {
        try
        {
            _hex = HexFile.Load(path);
            AddLog(LogLevel.Info, $"Loaded {Path.GetFileName(path)} ({_hex.ByteCount:N0} bytes, 0x{_hex.MinAddress:X}–0x{_hex.MaxAddress:X}" + (_hex.IsBinary ? ", binary placed at the flash start)." : ")."));
        }
        catch (Exception ex)
        {
            AddLog(LogLevel.Error, $"Cannot read {Path.GetFileName(path)}: {ex.Message}");
            return false;
        }
        foreach (string p in new[] { nameof(HasHex), nameof(HexName), nameof(HexFolder), nameof(HexSummary) }) OnPropertyChanged(p);
        RefreshHexChecks();
        CommandManager.InvalidateRequerySuggested();
        return true;
    }

    /// <summary>
    /// False when the changed file cannot be read: the data kept from before is no longer the file's.
    /// </summary>
    private bool ReloadIfChanged()
    {
        // Reloads only when the file still exists and its write time differs; a deleted file keeps
        // the loaded data and counts as unchanged.
        if (_hex is not null && File.Exists(_hex.Path) && File.GetLastWriteTimeUtc(_hex.Path) != _hex.LastWriteTimeUtc)
        {
            AddLog(LogLevel.Info, "The file changed on disk: reloading it.");
            return LoadHex(_hex.Path);
        }
        return true;
    }

    /// <summary>
    /// Each optional step is kept only if the connected target supports it; with no target those
    /// capabilities read false.
    /// </summary>
    private ProgramOptions Options => new(Verify, ProgramConfig && HasConfigBits, ProgramEeprom && HasEeprom, RunAfter, EraseAll && CanEraseAll);

    /// <summary>
    /// Errors and notes come only when both a file and a target exist; the map is always rebuilt.
    /// </summary>
    private void RefreshHexChecks()
    {
        HexNotes.Clear();
        HexError = "";
        if (_hex is not null && _target is not null)
        {
            var (error, notes) = _target.Check(_hex, Options);
            HexError = error ?? "";
            foreach (string note in notes) HexNotes.Add(note);
        }
        BuildMap();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Without a device the map uses a layout guessed from the loaded file.
    /// </summary>
    private MemoryLayout MapLayout => _target?.Layout ?? GuessLayout();
    public bool HasBootloaderArea => MapLayout.AppStart > MapLayout.Start;

    private void BuildMap()
    {
        Map.Clear();
        MemoryLayout layout = MapLayout;
        uint start = layout.Start;
        // Bytes per map cell, at least 1. Example: a 0x2000-byte flash gives 8192 / 96 = 85 bytes
        // per cell; the last cell also holds the remainder up to the end of flash.
        uint size = Math.Max(1u, (layout.End - start) / MapCells);
        // True when a bootloader area lies below AppStart.
        bool separate = layout.AppStart > layout.Start;
        for (int i = 0; i < MapCells; i++)
        {
            // The last cell reaches End: with 0x2000 bytes and 85-byte cells, cell 95 spans 0x1F8B
            // up to 0x2000, so 98 bytes.
            uint from = start + (uint)i * size, to = i == MapCells - 1 ? Math.Max(from + size, layout.End) : from + size;
            int bytes = _hex?.CountIn(from, to - from) ?? 0;
            // A cell is bootloader only if it ends at or below AppStart, so a cell straddling
            // AppStart counts as application; file data inside bootloader cells is flagged
            // Outside.
            MapCellKind kind = separate && to <= layout.AppStart ? (bytes > 0 ? MapCellKind.Outside : MapCellKind.Bootloader)
                               : bytes > 0 ? MapCellKind.Used : MapCellKind.Free;
            string text = kind switch
            {
                MapCellKind.Bootloader => "bootloader (protected)",
                MapCellKind.Outside => $"{bytes} bytes inside the bootloader area!",
                MapCellKind.Used => $"{bytes} bytes of firmware",
                _ => "empty"
            };
            Map.Add(new MapCell(kind, $"0x{from:X4} – 0x{to - 1:X4}: {text}"));
        }
        OnPropertyChanged(nameof(MapStartText));
        OnPropertyChanged(nameof(MapEndText));
        OnPropertyChanged(nameof(HasBootloaderArea));
    }

    /// <summary>Before a device is connected: either an STM32 record (flash at 0x0800_0000) or plain flash.</summary>
    private MemoryLayout GuessLayout()
    {
        // Flash size doubles from 16 KB until it passes the highest address below 0x0900_0000,
        // capped at 2 MB. Example: highest address 0x0800_5FFF gives 32 KB, ending at 0x0800_8000.
        if (_hex is { MinAddress: >= 0x08000000u and < 0x0900_0000 })
        {
            uint flashEnd = _hex.Data.Keys.Where(a => a < 0x09000000u).Max();
            uint flashSize = 16u * 1024;
            while (0x08000000u + flashSize <= flashEnd && flashSize < 2u * 1024 * 1024) flashSize <<= 1;
            return new MemoryLayout(0x08000000u, 0x08000000u + flashSize, 0x08000000u);
        }
        // Otherwise flash starts at 0 and doubles from 0x2000 while not above the highest address
        // below 0x10000, capped there; a top address of 0x2345 gives 0x4000, and no file gives
        // 0x2000.
        uint top = _hex?.Data.Keys.Where(a => a < 0x10000).DefaultIfEmpty(0u).Max() ?? 0;
        uint size = 0x2000;
        while (size <= top && size < 0x10000) size <<= 1;
        return new MemoryLayout(0, size, 0);
    }

    public string MapStartText => $"0x{MapLayout.Start:X4}";
    public string MapEndText => $"0x{MapLayout.End - 1:X4}";

    // ——— Operations ———

    private async Task RunAsync(string name, Action<ITarget, OperationContext> operation)
    {
        // Before the reload below, a changed file must still load and pass the target's checks, or
        // the operation does not start.
        if (_target is null) return;
        // The file is reloaded if it changed on disk, and its checks are rerun. The operation
        // stops if the new contents cannot be read or fail those checks.
        if (name is "Program" or "Verify")
        {
            if (!ReloadIfChanged() || !HexUsable) return;
        }

        // The busy state is set before the worker starts, so commands and scanning are blocked for
        // the whole run.
        IsBusy = true;
        ResultState = "busy";
        ResultText = name switch { "Program" => "Programming…", "Verify" => "Verifying…", "Erase" => "Erasing…",
            _ => "Starting the application…" };
        Progress = 0;
        Phase = "";
        _cancel = new CancellationTokenSource();
        // The worker keeps this instance even if _target changes during the run.
        ITarget target = _target;
        DateTime started = DateTime.Now;
        // Created on the UI thread, so its callback runs there; the fraction becomes a percentage.
        var progress = new Progress<ProgressInfo>(p => { Phase = p.Phase; Progress = p.Fraction * 100; });
        bool ok = false;
        try
        {
            await Task.Run(() =>
            {
                // Log lines go through a synchronous Invoke, so each appears in order before the
                // worker continues.
                var context = new OperationContext((level, text) => _dispatcher.Invoke(() => AddLog(level, text)), progress, _cancel.Token);
                operation(target, context);
            });
            ok = true;
            ResultState = "ok";
            ResultText = name switch
            {
                "Program" => $"Firmware programmed in {(DateTime.Now - started).TotalSeconds:0.0} s",
                "Verify" => "The device matches the file",
                "Erase" => "Application erased",
                _ => "Application started"
            };
            Progress = 100;
        }
        catch (ReadBackUnsupportedException)
        {
            _unresponsive = true;
            CommandManager.InvalidateRequerySuggested();
            if (name == "Program")
            {
                ok = true;
                ResultState = "ok";
                ResultText = "Firmware written. This bootloader cannot verify: unplug and replug the device to start it";
                Progress = 100;
                Phase = "Written, not verified";
                AddLog(LogLevel.Warning, "This bootloader cannot read memory back, so the firmware was written but not verified. Unplug the device, remove the paper clip (or release the PROG button) and plug it in again to start it. Turn off \"Verify after programming\" for this device.");
            }
            else
            {
                ResultState = "error";
                ResultText = "This bootloader cannot verify: unplug and replug the device";
                AddLog(LogLevel.Error, "This bootloader cannot read memory back (verify is not supported by its firmware). Unplug and replug the device.");
            }
        }
        catch (OperationCanceledException)
        {
            ResultState = "error";
            ResultText = "Cancelled: the device has no complete application, program it again";
            AddLog(LogLevel.Warning, "Cancelled.");
        }
        catch (Exception ex)
        {
            ResultState = "error";
            ResultText = $"{name} failed";
            AddLog(LogLevel.Error, ex.Message);
        }
        finally
        {
            // Re-enables the commands and lets the next Scan run.
            IsBusy = false;
        }

        // Appended after the busy state ends; skipped when read-back failed, since that case
        // already tells the user to replug.
        if (ok && name == "Program" && RunAfter && !_unresponsive) ResultText += ": starting the application";
    }

    private void ProgramOperation(ITarget target, OperationContext context)
    {
        // Options reads UI-bound properties, so it is built on the UI thread.
        ProgramOptions options = _dispatcher.Invoke(() => Options);
        target.Program(_hex!, options, context);
        // Running after programming happens on the same worker thread with the same context.
        if (options.RunAfter) RunOperation(target, context);
    }

    private void VerifyOperation(ITarget target, OperationContext context) => target.Verify(_hex!, context);
    private void EraseOperation(ITarget target, OperationContext context) => target.Erase(context);

    private void RunOperation(ITarget target, OperationContext _)
    {
        // The flag is set before Run so the Scan that sees the device leave logs a success rather
        // than a warning.
        _dispatcher.Invoke(() => { _expectDisconnect = true; AddLog(LogLevel.Info, "Leaving the bootloader: the device restarts with its application."); });
        target.Run();
    }

    // ——— Log and settings ———

    public void AddLog(LogLevel level, string text)
    {
        // The log keeps the newest 500 entries and drops the oldest.
        Log.Add(new LogEntry(DateTime.Now.ToString("HH:mm:ss"), text, level));
        while (Log.Count > 500) Log.RemoveAt(0);
    }

    /// <summary>
    /// A missing file keeps the defaults; unreadable or invalid JSON, or a null result, falls back
    /// to new defaults.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
                _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings();
        }
        catch { _settings = new Settings(); }

        _verify = _settings.Verify;
        _runAfter = _settings.RunAfter;
        _programConfig = _settings.ProgramConfig;
        _programEeprom = _settings.ProgramEeprom;
        _eraseAll = _settings.EraseAll;
    }

    /// <summary>
    /// Copies the current values and writes the file; any error while writing is ignored.
    /// </summary>
    private void SaveSettings()
    {
        _settings.Verify = Verify;
        _settings.RunAfter = RunAfter;
        _settings.ProgramConfig = ProgramConfig;
        _settings.ProgramEeprom = ProgramEeprom;
        _settings.EraseAll = EraseAll;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// The defaults (verify and run after programming on, the rest off) apply on first start or
    /// when the file cannot be read.
    /// </summary>
    private sealed class Settings
    {
        public bool Verify { get; set; } = true;
        public bool RunAfter { get; set; } = true;
        public bool ProgramConfig { get; set; }
        public bool ProgramEeprom { get; set; }
        public bool EraseAll { get; set; }
    }
}
