using System;
using System.Collections.Generic;
using System.Windows;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Views;

/// <summary>
/// ArcGuard tepsi simgesinin sağ tık menüsü: korunan oyun hesapları ve "Launcher'ı aç".
/// Verilen ekran konumunun yanında açılır, tıklamada ya da odak kaybında kapanır.
/// </summary>
public partial class ArcGuardMenuWindow : Window
{
    /// <summary>Korunan bir oyun: hesap adı ve ayrıntı ("PID n" ya da boş).</summary>
    public sealed record Row(string Account, string Detail);

    private readonly Action? _openLauncher;
    private readonly int _screenX;
    private readonly int _screenY;
    /// <summary>
    /// Close() deactivates the window, which calls CloseMenu again through OnDeactivated. This flag
    /// stops that second Close.
    /// </summary>
    private bool _closing;

    public ArcGuardMenuWindow(List<Row> rows, Action? openLauncher, int screenX, int screenY)
    {
        InitializeComponent();
        _openLauncher = openLauncher;
        _screenX = screenX;
        _screenY = screenY;
        HeaderText.Text = Loc.T("Hero 2008 korunuyor");
        GamesText.Text = Loc.T("Oyunlar");
        OpenText.Text = Loc.T("Launcher'ı aç");
        RowList.ItemsSource = rows;
        OpenItem.Visibility = openLauncher != null ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => PositionNearCursor();
        // The top edge depends on ActualHeight, so placement is redone whenever the size changes.
        SizeChanged += (_, _) => PositionNearCursor();
    }

    // Ekran konumu fiziksel px; pencere DIP ile konumlanır. Menü simgenin üstüne açılır.
    private void PositionNearCursor()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var p = ScreenPoint.ToDip(this, _screenX, _screenY);
        var wa = SystemParameters.WorkArea;
        Left = Math.Max(wa.Left, Math.Min(p.X, wa.Right - ActualWidth));
        // The menu's bottom edge sits at the point and is then clamped into the work area. With Y
        // 1040 and height 200, Top is 840.
        Top = Math.Max(wa.Top, Math.Min(p.Y - ActualHeight, wa.Bottom - ActualHeight));
    }

    public void CloseMenu()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        _openLauncher?.Invoke();
        CloseMenu();
    }

    private void OnDeactivated(object sender, EventArgs e) => CloseMenu();
}
