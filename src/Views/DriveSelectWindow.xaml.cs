/*
 * Asks which ready fixed or removable drive to install on and builds the path root\Torsario
 * Games\folder from it, exposed as SelectedDir. LoadDrives fills the list, disables drives without
 * enough free space and preselects the first usable one. The selection-change handler
 * OnDriveChanged calls UpdatePreview, which sets the path preview, SelectedDir, the OK button and
 * the download-size note. OK closes with true only when a path exists.
 */
using System.Windows;
using System.Windows.Controls;
using Torsario.Launcher.Infrastructure;
using Path = System.IO.Path;

namespace Torsario.Launcher.Views;

/// <summary>
/// İstemcinin hangi disk/dizine kurulacağını soran pencere.
/// Kurulum öncesi kullanıcıdan onay alınır.
/// </summary>
public partial class DriveSelectWindow : Window
{
    /// <summary>
    /// Kurulum kök dizini olarak her zaman sabit bir marka alt dizini
    /// kullanılır; klasör adı bunun altındaki son alt-dizindir.
    /// </summary>
    private const string BrandRoot = "Torsario Games";

    private readonly string _folderName;
    private readonly long _requiredBytes;

    public string? SelectedDir { get; private set; }

    public DriveSelectWindow(string gameName, string folderName, long requiredBytes)
    {
        InitializeComponent();
        // A blank folder name falls back to the game name as the last path segment.
        _folderName = string.IsNullOrWhiteSpace(folderName) ? gameName : folderName;
        _requiredBytes = requiredBytes;
        TitleText.Text = string.Format(Loc.T("{0} — Kurulum Konumu"), gameName);
        // Stays disabled until UpdatePreview finds a selected drive.
        OkButton.IsEnabled = false;
        LoadDrives();
    }

    private void LoadDrives()
    {
        foreach (var drive in System.IO.DriveInfo.GetDrives())
        {
            // Reading readiness, label or sizes can throw for an unavailable drive; the catch
            // skips only that drive and keeps listing the rest.
            try
            {
                if (!drive.IsReady) continue;
                if (drive.DriveType != System.IO.DriveType.Fixed &&
                    drive.DriveType != System.IO.DriveType.Removable) continue;

                // A drive with no volume label shows its drive type instead, e.g. Removable.
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.DriveType.ToString() : drive.VolumeLabel;
                var display = drive.Name.TrimEnd('\\') + "   ·   " + label +
                              "      " + string.Format(Loc.T("{0} boş / {1}"), FormatBytes(drive.AvailableFreeSpace), FormatBytes(drive.TotalSize));

                // Tag carries the root directory, e.g. C:\, which UpdatePreview joins into the
                // install path.
                var item = new ListBoxItem { Content = display, Tag = drive.RootDirectory.FullName };
                // A required size of zero or less turns the free-space check off, so every listed
                // drive stays selectable.
                if (_requiredBytes > 0 && drive.AvailableFreeSpace < _requiredBytes)
                {
                    item.IsEnabled = false;
                    item.Content = display + "   " + Loc.T("(yetersiz alan)");
                }
                DriveList.Items.Add(item);
            }
            catch { /* erişilemeyen/ bozuk sürücü */ }
        }

        // If no item is enabled, nothing gets selected and OK stays disabled.
        foreach (ListBoxItem item in DriveList.Items)
        {
            if (item.IsEnabled) { DriveList.SelectedItem = item; break; }
        }
    }

    private void OnDriveChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        if (DriveList.SelectedItem is ListBoxItem item && item.Tag is string root)
        {
            // For root D:\ and folder X this yields D:\Torsario Games\X.
            var full = Path.Combine(root, BrandRoot, _folderName);
            PathPreview.Text = full;
            SelectedDir = full;
            OkButton.IsEnabled = true;
            if (_requiredBytes > 0)
            {
                WarnText.Visibility = Visibility.Visible;
                WarnText.Text = string.Format(Loc.T("Yaklaşık {0} indirilecek."), FormatBytes(_requiredBytes));
            }
        }
        else
        {
            PathPreview.Text = "—";
            SelectedDir = null;
            OkButton.IsEnabled = false;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Without a path the click does nothing and the dialog stays open.
        if (!string.IsNullOrWhiteSpace(SelectedDir)) DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or reaches TB; 1,572,864 bytes becomes
        // 1.5 MB.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.0} {units[i]}";
    }
}
