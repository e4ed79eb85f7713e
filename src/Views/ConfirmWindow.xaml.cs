using System.Windows;
using System.Windows.Input;
using Torsario.Launcher.Infrastructure;

namespace Torsario.Launcher.Views;

/// <summary>
/// Ana pencere ile aynı koyu görünümde onay diyaloğu. MessageBox yerine bu
/// kullanılır.
/// </summary>
public partial class ConfirmWindow : Window
{
    /// <summary>
    /// Stays false unless OK or Enter was used. Escape, Vazgeç or any other close reads as a
    /// refusal in Ask.
    /// </summary>
    private bool _ok;

    private ConfirmWindow(string title, string message, string confirmText, bool danger)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        OkText.Text = confirmText;
        CancelBtn.Content = Loc.T("Vazgeç");

        // With danger set, the OK button keeps the styling from the XAML. Only non-destructive
        // actions switch to the Accent brush.
        if (!danger)
        {
            OkBtn.Background = (System.Windows.Media.Brush)FindResource("Accent");
            OkText.Foreground = (System.Windows.Media.Brush)FindResource("Bg0");
        }

        // Ana pencere görünürse owner o olur; yoksa ekran ortasında açılır.
        var owner = Application.Current?.MainWindow;
        // A main window is used as owner only while it is visible. Otherwise the dialog opens in
        // the middle of the screen.
        if (owner != null && owner.IsVisible)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Enter = onayla, Escape = iptal — kullanıcı her zaman kendi seçimiyle
        // kapatmalı, başka sinyal büyük ihtimalle elle silme isteğinin
        // kazayla gerçekleşmesidir.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { _ok = true; Close(); }
            else if (e.Key == Key.Escape) Close();
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        _ok = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Tek butonlu, yalnızca bilgi veren diyalog — MessageBox.Show(msg, title,
    /// MessageBoxButton.OK, icon) yerine. Aynı koyu pencereyi modal olarak açar.
    /// </summary>
    public static void Inform(string title, string message)
    {
        var dlg = new ConfirmWindow(title, message, Loc.T("Tamam"), danger: false);
        // Yalnızca bilgilendirme, "Vazgeç" olmaz.
        dlg.CancelBtn.Visibility = Visibility.Collapsed;
        dlg.OkBtn.Margin = new Thickness(0); // Vazgeç yokken ortalanmıyor
        dlg.ShowDialog();
    }

    /// <summary>
    /// <see cref="Inform"/> ile aynı görünüm, ama kullanıcının onaylamasını
    /// beklemiyor — en üstte, görev çubuğunda görünen ayrı, serbest bir pencere.
    /// </summary>
    public static void Alert(string title, string message)
    {
        // danger: true keeps the default OK styling. The title colour is set separately below.
        var dlg = new ConfirmWindow(title, message, Loc.T("Anladım"), danger: true);
        dlg.CancelBtn.Visibility = Visibility.Collapsed;
        dlg.OkBtn.Margin = new Thickness(0);
        dlg.TitleText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(242, 63, 67));
        // Uyarı penceresi normalden büyük: gözden kaçmasın,
        // kullanıcı görür görmez ne olduğunu okuyabilsin.
        dlg.TitleText.FontSize = 19;
        dlg.MessageText.FontSize = 14;

        dlg.Topmost = true;
        dlg.ShowInTaskbar = true;
        dlg.Title = title;

        // Görünür bir owner yoksa pencere sahipsiz, ekran ortasında açılır.
        if (dlg.Owner == null || !dlg.Owner.IsVisible)
        {
            dlg.Owner = null;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Show, not ShowDialog, so the caller is not blocked. Activate brings the window to the
        // front.
        dlg.Show();
        dlg.Activate();
    }

    /// <summary>
    /// İki butonlu onay. <paramref name="danger"/> yanlışsa onay butonu
    /// markanın Accent rengini kullanır — yıkıcı olmayan eylemler için.
    /// </summary>
    public static bool Ask(string title, string message, string? confirmText = null, bool danger = true)
    {
        var dlg = new ConfirmWindow(title, message, confirmText ?? Loc.T("Evet"), danger);
        dlg.ShowDialog();
        // Read after ShowDialog has returned and the window has closed. Only OK or Enter makes it
        // true.
        return dlg._ok;
    }
}
