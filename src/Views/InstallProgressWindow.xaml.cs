/*
 * Once the window has loaded, copies the client to the target directory with ClientInstaller and
 * shows progress as a bar and a percentage. On success it calls Complete and shuts the application
 * down. On failure it hides the progress and shows a button that raises ContinueRequested.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Views;

/// <summary>
/// Ana istemci kendini ilk çalıştırıldığı yerden, kullanıcının seçtiği kök
/// dizine taşır; tamamlanınca bu süreci kapatır.
/// </summary>
public partial class InstallProgressWindow : Window
{
    private readonly ClientInstaller _installer;
    private readonly string _target;
    public event Action? ContinueRequested;

    public InstallProgressWindow(ClientInstaller installer, string target)
    {
        InitializeComponent();
        _installer = installer;
        _target = target;
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        // Built on the UI thread, so its callback runs there and can update controls; 42.6 shows
        // as %43.
        var progress = new Progress<double>(p =>
        {
            Bar.Value = p;
            PercentText.Text = string.Format(Loc.T("%{0}"), (int)Math.Round(p));
        });

        try
        {
            await _installer.CopyAsync(_target, progress);
            StatusText.Text = Loc.T("Kurulum tamamlandı, başlatılıyor...");
            // Reached only if the copy finished without throwing.
            _installer.Complete(_target);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception)
        {
            StatusText.Text = Loc.T("Kurulum yapılamadı. Bu konumdan başlatabilirsin.");
            Bar.Visibility = Visibility.Collapsed;
            PercentText.Visibility = Visibility.Collapsed;
            ContinueBtn.Visibility = Visibility.Visible;
        }
    }

    private void OnContinue(object sender, RoutedEventArgs e) => ContinueRequested?.Invoke();
}
