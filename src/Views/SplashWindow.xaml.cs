using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Torsario.Launcher.Views;

public partial class SplashWindow : Window
{
    /// <summary>
    /// Raised only from OnIntroCompleted; this window never closes itself, so subscribers must
    /// dismiss it.
    /// </summary>
    public event Action? Finished;

    public SplashWindow()
    {
        InitializeComponent();
        // Cover the whole primary monitor so the splash fills one display instead of
        // straddling several. SystemParameters.PrimaryScreenWidth/Height are already
        // logical (DIP) units, and L=T=0 pins the window to the primary monitor's origin.
        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
    }

    /// <summary>
    /// Retask this splash as a progress card for restart hand-off: caller-supplied
    /// logo + label lines and an optional accent colour. Finished is raised when the
    /// intro completes — the caller owns dismissal.
    /// </summary>
    /// <param name="inline">
    /// true: both lines sit on Line1 as one line (line2 in the accent colour), Line2 is
    /// hidden, the emblem is 430px and the text gets a 48px gap.
    /// false: Line1 and Line2 stay stacked.
    /// </param>
    public SplashWindow(ImageSource logo, string line1 = null, string line2 = null,
                        Color? accent = null, bool inline = false) : this()
    {
        // A null argument leaves the value set in XAML.
        if (logo != null) Emblem.Source = logo;
        if (line1 != null) Line1.Text = line1;
        if (line2 != null) Line2.Text = line2;

        // Only the emblem's shadow is recoloured, and only when its effect is a DropShadowEffect.
        if (accent.HasValue)
        {
            var a = accent.Value;
            Line2.Foreground = new SolidColorBrush(a);
            if (Emblem.Effect is DropShadowEffect fx) fx.Color = a;
        }

        // Clearing Inlines discards the text set on Line1 above, so a null line1 shows empty here
        // rather than the XAML default.
        if (inline)
        {
            // Both texts on ONE line; the second part is drawn in the accent colour.
            var accent2 = accent ?? Color.FromRgb(0xFF, 0x46, 0x55);
            Line1.Inlines.Clear();
            Line1.Inlines.Add(new Run(line1 ?? ""));
            Line1.Inlines.Add(new Run(line2 ?? "") { Foreground = new SolidColorBrush(accent2) });
            Line2.Visibility = Visibility.Collapsed;
            Emblem.Width = Emblem.Height = 430;
            Lockup.Margin = new Thickness(48, 0, 0, 0);
        }
    }

    /// <summary>
    /// Raises Finished when the intro completes.
    /// </summary>
    private void OnIntroCompleted(object sender, EventArgs e)
    {
        Finished?.Invoke();
    }
}
