/*
 * Shows a tray icon while the heartbeat reports at least one guarded client and hides it when none
 * remain. Every heartbeat change goes through OnChanged, which moves the work onto the dispatcher
 * thread. There Refresh reads the running list, creates the icon on first need and updates its
 * tooltip. A right click captures the cursor position and builds a new menu window on the
 * dispatcher, while a double click runs the launcher callback. Dispose unsubscribes and releases
 * the icon, the menu and the loaded image, and the _disposed flag stops any refresh still queued
 * after that.
 */
using System.Windows;
using System.Windows.Threading;
using WF = System.Windows.Forms;
using Drawing = System.Drawing;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.Services
{
    /// <summary>
    /// Puts a standard Windows tray icon next to the clock while ArcGuard is guarding at
    /// least one running game client, so the guard stays visible and reachable even when
    /// no launcher window is on screen.
    ///
    /// Double click opens the launcher; right click opens a small menu listing which client
    /// accounts are currently guarded, since several may run at once.
    ///
    /// Show/refresh/hide all come on <see cref="ArcGuardHeartbeat.Changed"/> — this class
    /// never polls.
    /// </summary>
    public sealed class ArcGuardTray : IDisposable
    {
        // NotifyIcon.Text is capped at 127 chars; longer assignments throw.
        private const int MaxTipLength = 127;

        private readonly Dispatcher _dispatcher;
        private readonly Action? _openLauncher;

        private WF.NotifyIcon? _icon;
        private Drawing.Icon? _guardIcon;
        private ArcGuardMenuWindow? _menu;
        private bool _disposed;

        public ArcGuardTray(Dispatcher dispatcher, Action? openLauncher = null)
        {
            _dispatcher = dispatcher;
            _openLauncher = openLauncher;

            ArcGuardHeartbeat.Changed += OnChanged;
            // Applies the current state right away, so a client already guarded before
            // construction shows the icon without waiting for the next change.
            OnChanged();
        }

        private void OnChanged()
        {
            try
            {
                // CheckAccess avoids an extra post when the event is already raised on the UI
                // thread; otherwise BeginInvoke queues Refresh without blocking the thread that
                // raised the event.
                if (_dispatcher.CheckAccess()) Refresh();
                else _dispatcher.BeginInvoke(new Action(Refresh));
            }
            catch { }
        }

        private void Refresh()
        {
            // A Refresh queued before Dispose can still run afterwards, and this guard keeps it
            // from recreating or showing the icon.
            if (_disposed) return;
            try
            {
                var running = ArcGuardHeartbeat.Running;
                if (running.Count == 0)
                {
                    // The icon is hidden rather than disposed, so the next change can show it
                    // again without reloading the image.
                    if (_icon != null) _icon.Visible = false;
                    try { _menu?.CloseMenu(); } catch { }
                    return;
                }

                var icon = EnsureIcon();
                // The tooltip is rebuilt on every change, so it follows accounts joining or
                // leaving while the icon stays shown.
                SetText(icon, BuildTip(running));
                icon.Visible = true;
            }
            catch (Exception)
            {
            }
        }

        private WF.NotifyIcon EnsureIcon()
        {
            if (_icon != null) return _icon;

            // If the image can't be loaded, the stock shield icon is used instead, so the tray
            // entry still appears.
            _guardIcon = TrayService.LoadIcon("pack://application:,,,/Assets/ArcGuardLogo.png");
            _icon = new WF.NotifyIcon
            {
                Icon = _guardIcon ?? Drawing.SystemIcons.Shield,
                Text = "ArcGuard",
                Visible = false,
            };

            _icon.MouseUp += (_, e) =>
            {
                // Only the right button opens the menu; left single clicks do nothing.
                if (e.Button == WF.MouseButtons.Right) ShowMenu();
            };
            _icon.DoubleClick += (_, _) => _openLauncher?.Invoke();

            return _icon;
        }

        private static string BuildTip(IReadOnlyList<ArcGuardHeartbeat.Game> games)
        {
            string head = Infrastructure.Loc.T("ArcGuard — Hero 2008 korunuyor");
            var accounts = games.Select(g => g.Account)
                                .Where(a => !string.IsNullOrWhiteSpace(a))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
            // Blank names are dropped and duplicates are removed ignoring case, so accounts "Ali",
            // "ali" and "" give the heading followed by " (Ali)". With no usable names the heading
            // stands alone.
            return accounts.Count == 0 ? head : $"{head} ({string.Join(", ", accounts)})";
        }

        private static void SetText(WF.NotifyIcon icon, string text)
        {
            // Example: a 130-char tip is cut to 126 chars plus the ellipsis, 127 in all; if char
            // index 125 is a high surrogate the cut moves to 125, so a surrogate pair is never
            // split.
            if (text.Length > MaxTipLength)
            {
                int cut = MaxTipLength - 1;
                if (char.IsHighSurrogate(text[cut - 1])) cut--;
                text = text[..cut] + "…";
            }
            // If the assignment still throws, the plain product name is tried so the icon keeps a
            // tooltip.
            try { icon.Text = text; }
            catch
            {
                try { icon.Text = "ArcGuard"; } catch { }
            }
        }

        private void ShowMenu()
        {
            // The cursor position is read now, at the mouse-up and before the queued work runs, so
            // the menu opens where the user clicked.
            System.Drawing.Point pos = WF.Cursor.Position;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Any menu still open is closed first, so at most one menu window exists.
                    try { _menu?.CloseMenu(); } catch { }
                    // Rows come from a new read of the running list. A blank account shows a
                    // localized placeholder, and a PID of zero or less leaves the second column
                    // empty.
                    var rows = ArcGuardHeartbeat.Running
                        .Select(g => new ArcGuardMenuWindow.Row(
                            string.IsNullOrWhiteSpace(g.Account) ? Infrastructure.Loc.T("Hesap bilinmiyor") : g.Account,
                            g.Pid > 0 ? "PID " + g.Pid : ""))
                        .ToList();
                    _menu = new ArcGuardMenuWindow(rows, _openLauncher, pos.X, pos.Y);
                    _menu.Show();
                    _menu.Activate();
                }
                catch (Exception)
                {
                }
            }));
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before unsubscribing, so a Refresh already queued on the dispatcher
            // returns early.
            _disposed = true;
            ArcGuardHeartbeat.Changed -= OnChanged;
            try { _menu?.CloseMenu(); } catch { }
            try
            {
                if (_icon != null)
                {
                    _icon.Visible = false;
                    _icon.Dispose();
                }
                _guardIcon?.Dispose();
            }
            catch { }
        }
    }
}
