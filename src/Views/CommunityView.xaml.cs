using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torsario.Launcher.Infrastructure;
using Torsario.Launcher.ViewModels;

namespace Torsario.Launcher.Views;

/// <summary>Topluluk sayfası. Üye sağ tık menüsü ve kanal sürükle-bırak sıralaması burada.</summary>
public partial class CommunityView : UserControl
{
    private Point _dragStart;
    private ChannelVm? _dragChannel;

    public CommunityView()
    {
        InitializeComponent();
    }

    private CommunityViewModel? Vm => DataContext as CommunityViewModel;

    // Menü öğesinin (ya da satırın) DataContext'i üyedir.
    private static CommunityMemberVm? Member(object sender) => (sender as FrameworkElement)?.DataContext as CommunityMemberVm;

    private void OnMemberClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm is { } vm && Member(sender) is { } m) vm.MenuOpenProfile(m);
    }

    private void OnMemberProfile(object sender, RoutedEventArgs e) { if (Vm is { } vm && Member(sender) is { } m) vm.MenuOpenProfile(m); }
    private void OnMemberDm(object sender, RoutedEventArgs e) { if (Vm is { } vm && Member(sender) is { } m) vm.MenuDm(m); }
    private void OnMemberCall(object sender, RoutedEventArgs e) { if (Vm is { } vm && Member(sender) is { } m) vm.MenuCall(m); }
    private void OnMemberAddFriend(object sender, RoutedEventArgs e) { if (Vm is { } vm && Member(sender) is { } m) vm.MenuAddFriend(m); }
    private void OnMemberEquip(object sender, RoutedEventArgs e) { if (Vm is { } vm && Member(sender) is { } m) vm.MenuEquip(m); }
    private void OnMemberIgnore(object sender, RoutedEventArgs e) { if (Vm is { } vm && Member(sender) is { } m) vm.MenuToggleIgnore(m); }
    private void OnMemberBlock(object sender, RoutedEventArgs e) { if (Vm is { } vm && Member(sender) is { } m) vm.MenuToggleBlock(m); }

    // Menü açılırken: davet sunucuları, roller, yok say / engelle yazıları; kendi satırında yalnız profil ve ekipman.
    private void OnMemberMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Needs a member DataContext and a ContextMenu on the sender itself, otherwise the menu is
        // left as is.
        if (Vm is not { } vm || Member(sender) is not { } m || (sender as FrameworkElement)?.ContextMenu is not { } menu) return;
        // Refreshed before the invite submenu is filled, so it lists the current servers.
        vm.RefreshInviteServers();
        foreach (MenuItem item in menu.Items)
        {
            // Items whose Tag is not one of these cases keep their visibility.
            switch (item.Tag as string)
            {
                case "other": item.Visibility = Show(m.IsNotMe); break;
                case "invite":
                    Fill(item, vm.InviteServers, s => s.Name, s => vm.MenuInvite(m, s));
                    item.Visibility = Show(m.IsNotMe && vm.InviteServers.Count > 0);
                    break;
                case "roles":
                    // The target member is set before the command runs, because the command
                    // receives only the role.
                    Fill(item, vm.RoleChoices, r => r.Name, r => { vm.RoleTargetMember = m; vm.AssignRoleCommand.Execute(r); });
                    item.Visibility = Show(vm.CanManage);
                    break;
                case "ignore":
                    item.Header = Loc.T(vm.IsIgnoredMember(m) ? "Yok Saymayı Bırak" : "Yok Say");
                    item.Visibility = Show(m.IsNotMe);
                    break;
                case "block":
                    item.Header = Loc.T(vm.IsBlockedMember(m) ? "Engeli Kaldır" : "Engelle");
                    item.Visibility = Show(m.IsNotMe);
                    break;
            }
        }
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private static void Fill<T>(MenuItem parent, IEnumerable<T> items, Func<T, string> name, Action<T> click)
    {
        // Submenus are rebuilt on every opening. Without clearing, entries would pile up.
        parent.Items.Clear();
        foreach (var x in items)
        {
            var mi = new MenuItem { Header = name(x) };
            // foreach gives each iteration its own x, so every item clicks its own value.
            mi.Click += (_, _) => click(x);
            parent.Items.Add(mi);
        }
    }

    // --- kanal sıralama (sürükle-bırak, aynı tip içinde) ---
    private void OnChannelMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Measured relative to this control, so later moves compare in the same coordinates.
        _dragStart = e.GetPosition(this);
        _dragChannel = (sender as FrameworkElement)?.DataContext as ChannelVm;
    }

    private void OnChannelMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragChannel is null || e.LeftButton != MouseButtonState.Pressed) return;
        var d = e.GetPosition(this) - _dragStart;
        // Below the system drag distance on both axes, the press stays a click and no drag starts.
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var c = _dragChannel;
        // Cleared before DoDragDrop, which runs until the drop ends, so further moves cannot start
        // a second drag.
        _dragChannel = null;
        DragDrop.DoDragDrop((DependencyObject)sender, c, DragDropEffects.Move);
    }

    private async void OnChannelDrop(object sender, DragEventArgs e)
    {
        // Acts only when both the dragged data and the drop row are channels.
        if (Vm is { } vm && e.Data.GetData(typeof(ChannelVm)) is ChannelVm dragged && (sender as FrameworkElement)?.DataContext is ChannelVm target)
            await vm.MoveChannelAsync(dragged, target);
    }
}
