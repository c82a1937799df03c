namespace FirmwareUpdater.Targets;
