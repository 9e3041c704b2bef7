/*
 * Backs the server list screen. Servers is filled from the server list service on creation and on
 * Refresh. Launch passes the selected server and the configured GTA path to the game launcher
 * service and shows its progress text in StatusMessage. LaunchCommand is enabled only while a
 * server is selected and no launch is running, so both setters re-query it.
 */
using System.Collections.ObjectModel;
using Launcher.Models;
using Launcher.Services;

namespace Launcher.ViewModels;

public class ServerListViewModel : BaseViewModel
{
    private ServerInfo? _selectedServer;
    private bool _isLaunching;
    private string? _statusMessage;

    public ObservableCollection<ServerInfo> Servers { get; } = new();

    public ServerInfo? SelectedServer
    {
        get => _selectedServer;
        set
        {
            SetField(ref _selectedServer, value);
            LaunchCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsLaunching
    {
        get => _isLaunching;
        set
        {
            SetField(ref _isLaunching, value);
            LaunchCommand.RaiseCanExecuteChanged();
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand LaunchCommand { get; }

    public ServerListViewModel()
    {
        RefreshCommand = new RelayCommand(async () => await LoadServersAsync());
        LaunchCommand = new RelayCommand(
            async () => await LaunchSelectedAsync(),
            () => SelectedServer != null && !IsLaunching);

        // The first load starts without waiting, so Servers stays empty until it completes.
        _ = LoadServersAsync();
    }

    private async Task LoadServersAsync()
    {
        var servers = await App.ServerListService.GetServersAsync();

        // Clearing first makes each refresh replace the list rather than append duplicates.
        Servers.Clear();

        foreach (var server in servers)
        {
            Servers.Add(server);
        }
    }

    private async Task LaunchSelectedAsync()
    {
        if (SelectedServer == null)
        {
            return;
        }

        IsLaunching = true;
        StatusMessage = null;

        try
        {
            var gtaPath = App.SettingsService.Current.GtaPath;

            // Progress<T> posts each report to the context it was created on, so updates from the
            // launcher's work reach StatusMessage there.
            var progress = new Progress<string>(message => StatusMessage = message);

            var result = await App.GameLauncherService.LaunchAsync(
                SelectedServer,
                gtaPath,
                progress);

            if (!result.Success)
            {
                StatusMessage = result.ErrorMessage ?? "Не удалось запустить игру.";
                return;
            }

            if (App.SettingsService.Current.CloseLauncherAfterStart)
            {
                // The app shuts down only after a successful launch with this setting on; the
                // finally block still resets IsLaunching.
                System.Windows.Application.Current.Shutdown();
            }
        }
        finally
        {
            IsLaunching = false;
        }
    }
}
