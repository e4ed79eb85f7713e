using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Services;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Torsario.Launcher.Views;

public partial class UpdateWindow : Window
{
    private readonly LauncherUpdateService _updater;
    private readonly LauncherUpdateInfo _info;
    private readonly Action _cleanShutdown;

    /// <summary>Fires when the user chooses to continue after the update couldn't be applied.</summary>
    public event Action ContinueRequested;

    public UpdateWindow(LauncherUpdateService updater, LauncherUpdateInfo info, Action cleanShutdown = null)
    {
        InitializeComponent();
        _updater = updater;
        _info = info;
        _cleanShutdown = cleanShutdown;

        // RunAsync starts once the window has loaded. Install failures are caught inside it and
        // show the continue button.
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        StatusText.Text = string.Format(Loc.T("Yeni sürüm {0} indiriliyor..."), _info.Version);

        // Resolved before the install kicks off so the label stays in one language.
        string applyingText = Loc.T("Güncelleme uygulanıyor, istemci yeniden başlatılıyor...");

        // Progress<T> captures the UI synchronization context here, so the callback may update Bar
        // and StatusText directly.
        var progress = new Progress<double>(p =>
        {
            Bar.Value = p;
            // Apply phase: download is complete. Switch to an indeterminate bar at 100%
            // so it's clearly still working instead of looking stalled.
            if (p >= 100 && !Bar.IsIndeterminate)
            {
                StatusText.Text = applyingText;
                Bar.IsIndeterminate = true;
            }
        });

        try
        {
            // Install, then shut this launcher down; failures throw.
            await _updater.ApplyAsync(_info, progress);
            // Progress callbacks are posted asynchronously, so the final 100 may not have arrived
            // yet. The label is set here as well.
            StatusText.Text = applyingText;
            LauncherUpdateService.EnsureProcessExit(TimeSpan.FromSeconds(3));
            // Mark this exit as the update restart.
            ArcGuardHeartbeat.SetLauncherExitReason(ArcGuardHeartbeat.ExitReasons.Update);
            // A supplied shutdown action takes the place of Application.Shutdown.
            if (_cleanShutdown != null) _cleanShutdown();
            else Application.Current.Shutdown();
        }
        catch (Exception)
        {
            StatusText.Text = Loc.T("Güncelleme şu an yapılamadı. Yine de başlatabilirsin.");
            // The bar may already be indeterminate from the apply phase, so it is reset before it
            // is hidden.
            Bar.IsIndeterminate = false;
            Bar.Visibility = Visibility.Collapsed;
            ContinueBtn.Visibility = Visibility.Visible;
        }
    }

    private void OnContinue(object sender, RoutedEventArgs e) => ContinueRequested?.Invoke();
}
