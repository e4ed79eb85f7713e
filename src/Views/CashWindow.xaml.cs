using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Services;

namespace Torsario.Launcher.Views;

/// <summary>
/// Arkadaşa B-Cash gönderme diyaloğu: bakiye ve bekleme süresi sunucudan okunur,
/// gönderim imzalı istekle yapılır.
/// </summary>
public partial class CashWindow : Window
{
    private readonly SocialService _social;
    private readonly int _friendId;

    public CashWindow(SocialService social, int friendId, string friendName)
    {
        InitializeComponent();
        _social = social;
        _friendId = friendId;

        TitleText.Text = Loc.T("CASH GÖNDER");
        NameText.Text = friendName;
        BalanceLabel.Text = Loc.T("Mevcut cash");
        BalanceText.Text = "…";
        AmountLabel.Text = Loc.T("Gönderilecek tutar");
        HintText.Text = Loc.T("İşlem SHA-256 ile imzalanır, %5 komisyon uygulanır.");
        CancelBtn.Content = Loc.T("Vazgeç");
        SendBtn.Content = Loc.T("Gönder");

        KeyDown += (_, e) =>
        {
            // Enter goes through OnSend, whose IsEnabled check keeps it from bypassing a cooldown
            // or a send still in flight.
            if (e.Key == Key.Enter) OnSend(this, new RoutedEventArgs());
            else if (e.Key == Key.Escape) Close();
        };
        Loaded += async (_, _) => { AmountBox.Focus(); await RefreshAsync(); };
    }

    /// <summary>Bakiye + bekleme süresi; bekleme varsa gönder düğmesi süre dolana dek kapalı.</summary>
    private async Task RefreshAsync()
    {
        var (balance, cooldown) = await _social.GetCashAsync();
        BalanceText.Text = balance.ToString("N0");
        // The cooldown is in seconds. Zero or less means sending is allowed now.
        if (cooldown <= 0) return;
        SendBtn.IsEnabled = false;
        ShowStatus(Loc.T("Tekrar göndermek için beklemen gerekiyor"), false);
        await Task.Delay(TimeSpan.FromSeconds(cooldown));
        SendBtn.IsEnabled = true;
        StatusText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Yazılan tutardan alıcıya gidecek miktar ve %5 komisyon (aşağı yuvarlanır).</summary>
    private void OnAmountChanged(object sender, TextChangedEventArgs e)
    {
        // Commission is amount / 20 with integer division, so it rounds down. For 1019, the
        // commission is 50 and the recipient gets 969.
        HintText.Text = long.TryParse(AmountBox.Text.Trim(), out var amount) && amount > 0
            ? string.Format(Loc.T("Alıcıya gidecek: {0:N0}  •  komisyon %5: {1:N0}"), amount - amount / 20, amount / 20)
            : Loc.T("İşlem SHA-256 ile imzalanır, %5 komisyon uygulanır.");
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        if (!SendBtn.IsEnabled) return;
        if (!long.TryParse(AmountBox.Text.Trim(), out var amount) || amount <= 0)
        {
            ShowStatus(Loc.T("Tutar çok düşük."), false);
            return;
        }

        SendBtn.IsEnabled = false;
        ShowStatus(Loc.T("Gönderiliyor…"), false);
        var (ok, sent, code) = await _social.SendCashAsync(_friendId, amount);
        // Re-enabled on failure too. After a success, RefreshAsync may disable it again if the
        // server reports a cooldown.
        SendBtn.IsEnabled = true;
        if (!ok)
        {
            ShowStatus(ErrorText(code), false);
            return;
        }
        AmountBox.Text = "";
        // Shows the amount the server reports as sent.
        ShowStatus(string.Format(Loc.T("{0:N0} cash gönderildi ✓"), sent), true);
        await RefreshAsync();
    }

    /// <summary>Sunucunun ret kodunu kullanıcı metnine çevirir.</summary>
    private static string ErrorText(string? code) => code switch
    {
        "cash_self" => Loc.T("Kendine cash gönderemezsin."),
        "amount_too_low" => Loc.T("Tutar çok düşük."),
        "amount_too_high" => Loc.T("Tutar çok yüksek."),
        "insufficient_cash" => Loc.T("Yetersiz cash — tutar bakiyenden düşük olmalı."),
        "cash_cooldown" => Loc.T("Tekrar göndermek için beklemen gerekiyor"),
        "rate_limited" => Loc.T("Çok fazla istek. Lütfen biraz bekle."),
        "bad_request" => Loc.T("İstek okunamadı."),
        "network_error" => Loc.T("Sunucuya ulaşılamadı, lütfen tekrar dene."),
        null => Loc.T("Sunucu yanıtı çözümlenemedi."),
        _ => Loc.T("İşlem başarısız. Tekrar dene."),
    };

    private void ShowStatus(string text, bool success)
    {
        StatusText.Text = text;
        // FindResource throws if no "Accent" resource can be found from this window.
        StatusText.Foreground = success ? (System.Windows.Media.Brush)FindResource("Accent") : System.Windows.Media.Brushes.IndianRed;
        StatusText.Visibility = Visibility.Visible;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
