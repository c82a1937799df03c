using System.Windows;
using FirmwareUpdater.Hid;
using FirmwareUpdater.ViewModels;

namespace FirmwareUpdater;

/// <summary>The main window: a view of <see cref="MainViewModel"/>, told of USB changes.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();
    private readonly DeviceNotifier _notifier;

    public MainWindow(string[] args)
    {
        InitializeComponent();
        DataContext = _viewModel;
        _notifier = new DeviceNotifier(this);
        _notifier.Changed += _viewModel.OnDeviceChange;
        Loaded += (_, _) => _viewModel.Start(args);
        Closing += (_, e) => e.Cancel = !_viewModel.ConfirmClose();
        Closed += (_, _) =>
        {
            _viewModel.Shutdown();
            _notifier.Dispose();
        };
    }

    /// <summary>A dropped file is loaded as Browse would, and like Browse not during an operation.</summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!_viewModel.IsBusy && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
        {
            _viewModel.LoadHex(files[0]);
        }
    }
}
