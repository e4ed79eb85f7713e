using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.Views;

namespace Torsario.Launcher.Services;

/// <summary>
/// Çıkış onayı: ArcGuard'ın koruduğu bir oyun açıkken istemciden çıkmak oyunu da kapatır,
/// bu yüzden kullanıcıya sorulur.
/// </summary>
public static class GameRunningGuard
{
    public static bool ConfirmExit() =>
        !ArcGuardHeartbeat.IsActive
        || ConfirmWindow.Ask(Loc.T("Oyun açık"),
            Loc.T("Hero Online 2008 açıkken istemciden çıkarsan oyun da hemen kapanır (ArcGuard koruması; karakterin kaydedilir). Önce oyunu kapat; ya da istemciyi kapatmak yerine simge durumuna küçült."),
            Loc.T("Yine de Çık"));
}
