/*
 * Edits a copy of three settings. The constructor reads them from the shared AppSettings, and the
 * properties change only this view model. Save writes the values back into Current and persists
 * the file, so other code sees edits only after Save. Browse lets the user pick GTA5.exe through a
 * file dialog.
 */
using System.Windows;
using Launcher.Models;
using Launcher.Services;
using Microsoft.Win32;

namespace Launcher.ViewModels;

public class SettingsViewModel : BaseViewModel
{
    private string? _gtaPath;
    private bool _closeLauncherAfterStart;
    private bool _autoCheckUpdates;

    public string? GtaPath
    {
        get => _gtaPath;
        set => SetField(ref _gtaPath, value);
    }

    public bool CloseLauncherAfterStart
    {
        get => _closeLauncherAfterStart;
        set => SetField(ref _closeLauncherAfterStart, value);
    }

    public bool AutoCheckUpdates
    {
        get => _autoCheckUpdates;
        set => SetField(ref _autoCheckUpdates, value);
    }

    public RelayCommand BrowseGtaPathCommand { get; }
    public RelayCommand SaveCommand { get; }

    public SettingsViewModel()
    {
        var settings = App.SettingsService.Current;

        _gtaPath = settings.GtaPath;
        _closeLauncherAfterStart = settings.CloseLauncherAfterStart;
        _autoCheckUpdates = settings.AutoCheckUpdates;

        BrowseGtaPathCommand = new RelayCommand(BrowseGtaPath);
        SaveCommand = new RelayCommand(SaveSettings);
    }

    private void BrowseGtaPath()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "GTA5.exe|GTA5.exe|Все файлы|*.*",
            Title = "Выберите путь к GTA5.exe"
        };

        // ShowDialog returns bool?, and only an explicit true updates the path, so cancelling
        // keeps the old value.
        if (dialog.ShowDialog() == true)
        {
            GtaPath = dialog.FileName;
        }
    }

    private void SaveSettings()
    {
        // Current is changed in place, so code holding the same AppSettings sees the new values
        // even if writing the file fails.
        var settings = App.SettingsService.Current;

        settings.GtaPath = GtaPath;
        settings.CloseLauncherAfterStart = CloseLauncherAfterStart;
        settings.AutoCheckUpdates = AutoCheckUpdates;

        App.SettingsService.Save();
    }
}
