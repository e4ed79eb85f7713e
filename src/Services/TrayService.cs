using System.ComponentModel;
using System.Windows;
using WF = System.Windows.Forms;
using Drawing = System.Drawing;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.Services
{
    /// <summary>
    /// Launcher'ın sistem tepsisi simgesi: sol tık pencereyi açar, sağ tık TrayMenuWindow menüsünü
    /// gösterir. Pencere kapatılınca ayara göre tepsiye gizlenir ya da çıkış onayı (ConfirmExitWindow) sorulur.
    /// </summary>
    public sealed class TrayService
    {
        private readonly Window _window;
        private readonly Func<bool> _closeToTray;
        private readonly Action _onSettings;
        private readonly Action _onSignOut;
        private readonly Func<bool> _isSignedIn;
        private readonly Action _onSupport;
        private readonly WF.NotifyIcon _icon;
        private TrayMenuWindow? _menu;
        private Action? _balloonAction;   // balon tıklanınca çalışır
        private bool _exiting;

        public TrayService(Window window, Func<bool> closeToTray, Action onSettings, Action onSignOut, Func<bool> isSignedIn, Action onSupport)
        {
            _window = window;
            _closeToTray = closeToTray;
            _onSettings = onSettings;
            _onSignOut = onSignOut;
            _isSignedIn = isSignedIn;
            _onSupport = onSupport;

            _icon = new WF.NotifyIcon
            {
                Icon = LoadIcon("pack://application:,,,/Assets/logo.png") ?? Drawing.SystemIcons.Application,
                Text = "Torsario Games Client",
                Visible = true,
            };
            _icon.MouseUp += (_, e) =>
            {
                if (e.Button == WF.MouseButtons.Left) ShowLauncher();
                else if (e.Button == WF.MouseButtons.Right) ShowMenu();
            };
            // Only the newest balloon's action is kept, because ShowBalloon overwrites it.
            _icon.BalloonTipClicked += (_, _) =>
            {
                // The action is taken and cleared before invoking, so one balloon click runs it at
                // most once.
                var a = _balloonAction;
                _balloonAction = null;
                a?.Invoke();
            };

            _window.Closing += OnWindowClosing;
        }

        /// <summary>PNG kaynağından tepsi simgesi; yüklenemezse null.</summary>
        public static Drawing.Icon? LoadIcon(string packUri)
        {
            // Any failure, including a missing resource, returns null and the caller falls back to
            // SystemIcons.Application.
            try
            {
                var res = Application.GetResourceStream(new Uri(packUri));
                if (res == null) return null;
                using var s = res.Stream;
                using var bmp = new Drawing.Bitmap(s);
                var h = bmp.GetHicon();
                // GetHicon creates an unmanaged handle that FromHandle does not own. The finally
                // block frees it even if Clone throws.
                try { return (Drawing.Icon)Drawing.Icon.FromHandle(h).Clone(); } // kopya kendi tutamacının sahibi
                finally { DestroyIcon(h); }
            }
            catch { return null; }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        // Pencere kapatma: ayar açıksa tepsiye, değilse Çık / Oturumu Kapat / Vazgeç sorusu.
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // Set by ExitApp so that the close triggered by Shutdown goes through instead of being
            // cancelled again.
            if (_exiting) return;
            // The close is always cancelled here; the window only really closes through ExitApp.
            e.Cancel = true;
            if (_closeToTray()) { HideToTray(); return; }
            // Deferred so the modal dialog is not opened from inside the Closing event.
            _window.Dispatcher.BeginInvoke(new Action(AskExit));
        }

        private void AskExit()
        {
            var dlg = new ConfirmExitWindow();
            // When the launcher is hidden in the tray, the dialog is centred on the screen instead
            // of owned by the window.
            if (_window.IsVisible) dlg.Owner = _window;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Closing or cancelling the dialog keeps the launcher running.
            if (dlg.ShowDialog() != true) return;
            if (dlg.Choice == ExitChoice.Exit) Quit();
            else if (dlg.Choice == ExitChoice.Logout) _onSignOut();
        }

        // Kullanıcının çıkışı: ArcGuard'ın koruduğu oyun açıksa önce sorulur.
        private void Quit()
        {
            // If the user declines while the game runs, nothing happens. The exit reason is
            // recorded before shutdown begins.
            if (!GameRunningGuard.ConfirmExit()) return;
            ArcGuardHeartbeat.SetLauncherExitReason(ArcGuardHeartbeat.ExitReasons.UserQuit);
            ExitApp();
        }

        private void ShowMenu()
        {
            // The cursor is read before Ui may defer the work, so the menu opens where the click
            // happened.
            var pos = WF.Cursor.Position;
            Ui(() =>
            {
                // Only one menu exists at a time. Errors from an already closed menu are ignored.
                try { _menu?.Close(); } catch { }
                _menu = new TrayMenuWindow(ShowLauncher,
                    () => { ShowLauncher(); _onSettings(); },
                    _onSignOut, Quit, _isSignedIn(), pos.X, pos.Y,
                    () => { ShowLauncher(); _onSupport(); });
                _menu.Show();
                _menu.Activate();
            });
        }

        public void HideToTray() => Ui(() => _window.Hide());

        public void ShowLauncher() => Ui(() =>
        {
            _window.Show();
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        });

        /// <summary>Tepsi balonu; tıklanınca launcher açılır.</summary>
        public void Notify(string title, string text) => ShowBalloon(title, text, ShowLauncher);

        /// <summary>Yeni launcher sürümü balonu; tıklanınca verilen eylem (güncelleme) çalışır.</summary>
        public void NotifyUpdate(string version, Action onClick)
        {
            // A failure setting the tooltip text is ignored so the balloon is still shown.
            Ui(() => { try { _icon.Text = "Torsario Games Client — " + Loc.T("güncelleme mevcut"); } catch { } });
            ShowBalloon(Loc.T("Güncelleme mevcut"), string.Format(Loc.T("Yeni sürüm {0} hazır. Kurmak için buraya tıkla."), version), onClick);
        }

        private void ShowBalloon(string title, string text, Action onClick) => Ui(() =>
        {
            _balloonAction = onClick;
            // ShowBalloonTip rejects empty text, so a single space stands in.
            try { _icon.ShowBalloonTip(5000, title, string.IsNullOrEmpty(text) ? " " : text, WF.ToolTipIcon.Info); } catch { }
        });

        /// <summary>Simgeyi kaldırıp uygulamayı kapatır (kapatma sorusu sorulmaz).</summary>
        public void ExitApp() => Ui(() =>
        {
            // Must be set before Shutdown so OnWindowClosing lets the close through.
            _exiting = true;
            try { _menu?.Close(); } catch { }
            // Hidden before disposal so the icon does not linger in the tray after exit.
            try { _icon.Visible = false; _icon.Dispose(); } catch { }
            Application.Current?.Shutdown();
        });

        private void Ui(Action a)
        {
            // Runs inline on the UI thread. Otherwise it is queued and the caller does not wait.
            if (_window.Dispatcher.CheckAccess()) a();
            else _window.Dispatcher.BeginInvoke(a);
        }
    }
}
