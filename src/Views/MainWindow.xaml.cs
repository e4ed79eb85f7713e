using System.Windows;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Views;

/// <summary>
/// Ana pencere: kendi başlık çubuğu (dil seçici, küçült, kapat) ve altında
/// MainViewModel.CurrentViewModel (giriş ya da kabuk ekranı).
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Tooltips are set in code through Loc.T, so they use the language active when the window
        // is built.
        MinButton.ToolTip = Loc.T("Simge durumuna küçült");
        CloseButton.ToolTip = Loc.T("Kapat");
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    // Kapatma isteği: TrayService tepsiye gizler ya da çıkış onayını sorar.
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
