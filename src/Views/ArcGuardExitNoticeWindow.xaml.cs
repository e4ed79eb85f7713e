using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Views;

/// <summary>
/// ArcGuard oyunu kapatınca gösterilen bildirim. Oyunun açıldığı dilde (english) ve oyun
/// penceresinin son bilinen ortasında açılır.
/// </summary>
public partial class ArcGuardExitNoticeWindow : Window
{
    /// <summary>
    /// Physical screen pixels. A null value means the window opens centred on the screen.
    /// </summary>
    private readonly (int X, int Y)? _center;

    private ArcGuardExitNoticeWindow(ArcGuardExitReason reason, bool english, (int X, int Y)? center)
    {
        InitializeComponent();
        _center = center;
        var (title, message) = Texts(reason, english);
        Title = "ArcGuard — " + title;
        TitleText.Text = title;
        MessageText.Text = message;
        OkBtn.Content = english ? "OK" : "Tamam";
        if (center is null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else Loaded += (_, _) => PlaceAtCenter();
    }

    /// <summary>Herhangi bir iş parçacığından çağrılabilir; pencere UI dispatcher'ında açılır.</summary>
    public static void ShowFor(ArcGuardExitReason reason, bool english, (int X, int Y)? center)
    {
        // None means the game was not closed by ArcGuard, so there is nothing to show.
        if (reason == ArcGuardExitReason.None) return;
        var dispatcher = Application.Current?.Dispatcher;
        // Application.Current is null outside a running WPF app. Once dispatcher shutdown has
        // started, a queued window would never open.
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        // BeginInvoke does not block the calling thread while the UI thread is busy.
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var w = new ArcGuardExitNoticeWindow(reason, english, center);
                w.Show();
                w.Activate();
            }
            catch { /* bildirim gösterilemezse yok say */ }
        }));
    }

    private static (string Title, string Message) Texts(ArcGuardExitReason reason, bool english) => reason switch
    {
        ArcGuardExitReason.Detected => english
            ? ("The game was closed", "ArcGuard detected a program that isn't allowed while you play and closed the game. Close that program, then start the game again.")
            : ("Oyun kapatıldı", "ArcGuard, oyun açıkken izin verilmeyen bir program algıladı ve oyunu kapattı. O programı kapatıp oyunu yeniden başlat."),
        ArcGuardExitReason.OtherMachine => english
            ? ("The game was closed", "A game was started with your account from another computer. The game on this computer was closed.")
            : ("Oyun kapatıldı", "Hesabınla başka bir bilgisayardan oyun başlatıldı. Bu bilgisayardaki oyun kapatıldı."),
        _ => english
            ? ("The game was closed", "The server closed the game. You can start it again from the launcher.")
            : ("Oyun kapatıldı", "Oyun sunucu tarafından kapatıldı. Launcher'dan yeniden başlatabilirsin."),
    };

    private void PlaceAtCenter()
    {
        // Non-null here because this handler is only attached when a centre was given.
        var c = ScreenPoint.ToDip(this, _center!.Value.X, _center.Value.Y);
        Left = c.X - ActualWidth / 2;
        Top = c.Y - ActualHeight / 2;
    }

    private void OnOk(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>Oyun penceresinin ekran ortası (fiziksel px), user32 ile.</summary>
    public static class NativeScreen
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>Sürecin ana penceresi görünür ve küçültülmemişse ortası; yoksa null.</summary>
        public static (int X, int Y)? ProcessWindowCenter(int pid)
        {
            if (pid <= 0) return null;
            try
            {
                using var p = Process.GetProcessById(pid);
                var h = p.MainWindowHandle;
                // A minimized window's rectangle is not its on-screen position, so iconic windows
                // count as "no centre".
                if (h == IntPtr.Zero || IsIconic(h) || !GetWindowRect(h, out var r)) return null;
                // Integer midpoint, e.g. Left 100, Right 901 gives X = 500.
                return ((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2);
            }
            catch { return null; }
        }
    }
}

/// <summary>Fiziksel ekran pikselini pencerenin DIP koordinatına çevirir.</summary>
internal static class ScreenPoint
{
    public static Point ToDip(Visual window, int x, int y)
    {
        // Without a PresentationSource (window not yet shown), the pixels are returned unscaled.
        // At 150% scaling, 1500 px becomes 1000 DIP.
        var src = PresentationSource.FromVisual(window);
        return src?.CompositionTarget != null
            ? src.CompositionTarget.TransformFromDevice.Transform(new Point(x, y))
            : new Point(x, y);
    }
}
