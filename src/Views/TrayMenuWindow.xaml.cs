using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Torsario.Launcher.Views;

/// <summary>
/// The system-tray context menu as a WPF window, placed next to the given screen
/// position and closed on any item click or when it loses activation.
/// </summary>
public partial class TrayMenuWindow : Window
{
    private readonly Action _open;
    private readonly Action _settings;
    private readonly Action _logout;
    private readonly Action _exit;
    private readonly Action _support;
    private readonly int _screenX;
    private readonly int _screenY;
    /// <summary>
    /// Close() deactivates the window, which re-enters CloseMenu through OnDeactivated; this flag
    /// turns that second call into a no-op.
    /// </summary>
    private bool _closing;

    public TrayMenuWindow(Action open, Action settings, Action logout, Action exit,
                          bool showLogout, int screenX, int screenY, Action support = null)
    {
        InitializeComponent();
        _open = open;
        _settings = settings;
        _logout = logout;
        _exit = exit;
        _support = support;
        LogoutItem.Visibility = showLogout ? Visibility.Visible : Visibility.Collapsed;
        // Support is shown only together with Logout, and only when an action was given.
        SupportItem.Visibility = showLogout && support != null ? Visibility.Visible : Visibility.Collapsed;
        _screenX = screenX;
        _screenY = screenY;

        Loaded += (_, _) => PositionNearCursor();
        // Re-anchor after any size change.
        SizeChanged += (_, _) => PositionNearCursor();
    }

    // The screen position arrives in physical px. The window's own Left/Top live in
    // DIPs, so it is converted via the window's CompositionTarget before assignment.
    private void PositionNearCursor()
    {
        // Before the first layout the size is zero; SizeChanged repositions once it is known.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        double left = _screenX, top = _screenY;
        var src = PresentationSource.FromVisual(this);
        // Without a presentation source, the physical pixels are used as DIPs unchanged.
        if (src?.CompositionTarget != null)
        {
            // At 150% scaling, (1500, 1050) px becomes (1000, 700) DIPs; with ActualHeight 200 the
            // top lands at 500.
            var d = src.CompositionTarget.TransformFromDevice
                .Transform(new Point(_screenX, _screenY));
            left = d.X; top = d.Y;
        }
        // Anchor the menu's bottom-left corner at the position: it pops upward from the
        // tray icon instead of covering it.
        double x = left, y = top - ActualHeight;
        // Keep the menu inside the work area.
        var wa = SystemParameters.WorkArea;
        // Right and bottom are clamped before left and top, so a menu larger than the work area
        // keeps its top-left corner visible.
        if (x + ActualWidth > wa.Right) x = wa.Right - ActualWidth;
        if (y + ActualHeight > wa.Bottom) y = wa.Bottom - ActualHeight;
        if (x < wa.Left) x = wa.Left;
        if (y < wa.Top) y = wa.Top;
        Left = x;
        Top = y;
    }

    private void CloseMenu()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    // Each item calls its action directly, then closes the menu.
    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // A null action still closes the menu.
        _open?.Invoke();
        CloseMenu();
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        _settings?.Invoke();
        CloseMenu();
    }

    private void OnSupport(object sender, RoutedEventArgs e)
    {
        _support?.Invoke();
        CloseMenu();
    }

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        _logout?.Invoke();
        CloseMenu();
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        _exit?.Invoke();
        CloseMenu();
    }

    // Standard popup/context-menu dismissal — click anywhere else and this closes.
    private void OnDeactivated(object sender, EventArgs e) => CloseMenu();
}
