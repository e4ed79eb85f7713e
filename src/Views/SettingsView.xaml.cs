/*
 * Captures a push-to-talk key. OnBindKey puts the view model into capture mode and focuses the
 * button, and OnKeyCapture stores the next key pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torsario.Launcher.ViewModels;

namespace Torsario.Launcher.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void OnBindKey(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.IsCapturingKey = true;
            (sender as Button)?.Focus();
        }
    }

    private void OnKeyCapture(object sender, KeyEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm || !vm.IsCapturingKey) return;

        // Alt combinations report Key.System, so the real key comes from SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        e.Handled = true;

        // Escape ends capture and keeps the previous key.
        if (key == System.Windows.Input.Key.Escape)
        {
            vm.IsCapturingKey = false;
            return;
        }

        vm.PushToTalkKey = key.ToString();
        vm.IsCapturingKey = false;
    }
}
