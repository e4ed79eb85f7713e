using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Torsario.Launcher.Infrastructure;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace Torsario.Launcher.Views;

/// <summary>
/// Header'daki küçük dil seçici: mevcut dili bir bayrak olarak gösterir,
/// tıklayınca Türkçe / English arasından seçim yapılan bir popup açar.
/// Seçim App.SwitchLanguage üzerinden yapılır.
/// </summary>
public partial class LanguagePicker : UserControl
{
    public LanguagePicker()
    {
        InitializeComponent();

        // The flag and check marks reflect Loc.English only at construction.
        CurrentFlag.Source = (System.Windows.Media.ImageSource)FindResource(
            Loc.English ? "FlagGB" : "FlagTR");
        CheckTR.Visibility = Loc.English ? Visibility.Collapsed : Visibility.Visible;
        CheckEN.Visibility = Loc.English ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnTurkish(object sender, RoutedEventArgs e) => Select("Türkçe");
    private void OnEnglish(object sender, RoutedEventArgs e) => Select("English");

    private void Select(string language)
    {
        // Popup'ı kapat, dil değişimini arka plan önceliğiyle sonraya bırak.
        Toggle.IsChecked = false;
        // Background priority lets the popup close before App.SwitchLanguage runs.
        Dispatcher.BeginInvoke(new Action(() => App.SwitchLanguage(language)),
            DispatcherPriority.Background);
    }
}
