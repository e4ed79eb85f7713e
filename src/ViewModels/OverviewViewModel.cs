/*
 * Supplies the home overview with a greeting name, the game list, a filtered home row of games and
 * a fixed list of feature tiles. Opening a game is handed to the callback given to the
 * constructor. Everything except HomeGames and HomeGameColumns is set once in the constructor;
 * those two are recomputed on every read.
 */
using Torsario.Launcher.Abstractions;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Models;
using Torsario.Launcher.Mvvm;

namespace Torsario.Launcher.ViewModels;

// Home overview: greeting, game tiles and the feature tile grid.
// Feature icons are path data on a 24x24 grid.
public sealed class OverviewViewModel : ObservableObject
{
    private readonly Action<GamePanelViewModel> _openGame;

    /// <summary>
    /// Icon geometry strings for the feature tiles; each one is used by exactly one entry in
    /// BuildFeatures.
    /// </summary>
    private const string IconGames = "M6,8.5 H18 A3.5,3.5 0 0,1 21.4,11.6 L21.9,16.2 A2.4,2.4 0 0,1 17.6,17.9 L15.6,15.2 H8.4 L6.4,17.9 A2.4,2.4 0 0,1 2.1,16.2 L2.6,11.6 A3.5,3.5 0 0,1 6,8.5 Z M7.5,10.8 V14 M5.9,12.4 H9.1 M15.5,12.4 H15.6 M17.8,12.4 H17.9";
    private const string IconChat = "M4,5 H20 V15 H9 L5,19 Z M8,9 H16 M8,12 H13";
    private const string IconDiscord = "M7,7 C9.5,5.8 14.5,5.8 17,7 C18.7,9.5 19.6,12.6 19.4,16 C17.9,17.2 16.4,17.9 15,18.2 L14.2,16.8 M9.8,16.8 L9,18.2 C7.6,17.9 6.1,17.2 4.6,16 C4.4,12.6 5.3,9.5 7,7 Z M9.5,12.2 A1.1,1.2 0 1,0 9.5,12.21 M14.5,12.2 A1.1,1.2 0 1,0 14.5,12.21 M8,15.5 C10.6,16.6 13.4,16.6 16,15.5";
    private const string IconShield = "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9,12 L11,14 L15,10";
    private const string IconGift = "M4,10 H20 V20 H4 Z M3,7 H21 V10 H3 Z M12,7 V20 M12,7 C10.5,3.5 7.2,4.2 8,6.2 C8.4,7 12,7 12,7 C12,7 15.6,7 16,6.2 C16.8,4.2 13.5,3.5 12,7";
    private const string IconUpdate = "M19.5,12 A7.5,7.5 0 1,1 17.3,6.7 M19.5,3.5 V7.5 H15.5";

    public OverviewViewModel(ISessionService session, IReadOnlyList<GamePanelViewModel> games, Action<GamePanelViewModel> openGame)
    {
        _openGame = openGame;

        // Uses a localized placeholder when there is no current account or it has no username, so
        // the greeting always has a name.
        DisplayName = session.CurrentAccount?.Username ?? Loc.T("Oyuncu");
        Games = games;
        Features = BuildFeatures();
        // Any parameter that is not a GamePanelViewModel, including null, is ignored instead of
        // being passed to the callback.
        OpenGameCommand = new RelayCommand(p => { if (p is GamePanelViewModel g) _openGame(g); });
    }

    public string DisplayName { get; }
    public string Greeting => string.Format(Loc.T("Tekrar hoş geldin, {0}"), DisplayName);

    public IReadOnlyList<GamePanelViewModel> Games { get; }

    /// <summary>
    /// Builds a new list on each read, leaving out staff-only games; Games itself still contains
    /// them.
    /// </summary>
    public IReadOnlyList<GamePanelViewModel> HomeGames => Games.Where(g => !g.Game.StaffOnly).ToList();

    /// <summary>
    /// Never drops below 1, so an empty home row still yields a usable column count: 2 visible
    /// games give 2 columns, and 0 give 1.
    /// </summary>
    public int HomeGameColumns => Math.Max(1, HomeGames.Count);

    public IReadOnlyList<Feature> Features { get; }

    public RelayCommand OpenGameCommand { get; }

    /// <summary>
    /// Each entry pairs one icon string with a title and description run through Loc.T, and the
    /// list keeps this order.
    /// </summary>
    private static IReadOnlyList<Feature> BuildFeatures() => new List<Feature>
    {
        new(IconGames, Loc.T("İki oyun, tek istemci"), Loc.T("Hero Online ve Hero Online 2008 yan yana. Oyunu tek tıkla kur, yamalar kendiliğinden insin.")),
        new(IconChat, Loc.T("Oyununa göre sohbet"), Loc.T("Sağ üstteki sohbet butonundan oyununu seç; Hero Online ya da 2008 arkadaşlarınla yazış. 2008'de oyundaki arkadaş listen burada, mesajların oyuna da ulaşır.")),
        new(IconDiscord, Loc.T("Discord'u tek tıkla bağla"), Loc.T("Hesap menüsünde, Ayarlar'ın altında. Oyuncu rolün otomatik verilir; sunucumuzda değilsen seni kendiliğinden ekleriz.")),
        new(IconShield, Loc.T("ArcGuard koruması"), Loc.T("Hero Online 2008 ArcGuard ile korunur. Oynarken istemciyi kapatma, simge durumuna küçült; kapatmaya çalışırsan seni uyarırız.")),
        new(IconGift, Loc.T("Arkadaşına cash gönder"), Loc.T("Hero Online'da arkadaşının adına sağ tıkla: cash gönder ya da ekipmanına göz at.")),
        new(IconUpdate, Loc.T("Hep güncel"), Loc.T("İstemci yeni sürümü açılışta kendisi kurar; elle indirmen gereken bir şey yok."))
    };
}
