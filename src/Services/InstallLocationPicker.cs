using System.Windows;
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.Services;

/// <summary>Kurulum konumunu <see cref="DriveSelectWindow"/> ile sorar; vazgeçilirse null.</summary>
public sealed class InstallLocationPicker : IInstallLocationPicker
{
    public string? Pick(string gameName, string folderName, long requiredBytes)
    {
        var dlg = new DriveSelectWindow(gameName, folderName, requiredBytes);
        // An owner is set only when the main window exists and is visible.
        if (Application.Current?.MainWindow is { IsVisible: true } owner) dlg.Owner = owner;
        // Cancelling or closing the dialog returns null.
        return dlg.ShowDialog() == true ? dlg.SelectedDir : null;
    }
}
