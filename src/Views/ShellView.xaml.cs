using Torsario.Launcher.Services;
using Torsario.Launcher.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Torsario.Launcher.Views;

public partial class ShellView : UserControl
{
    // Voice bridge wired — guard against double subscription (ctor Loaded + DataContextChanged
    // can both fire).
    private bool _voiceWired;

    public ShellView()
    {
        InitializeComponent();
        // Loaded can fire again if the view is re-attached to the visual tree, so Initialize may
        // run more than once. WireVoiceBridge guards itself.
        Loaded += (_, _) =>
        {
            (DataContext as ShellViewModel)?.Initialize();
            WireVoiceBridge();   // DataContext is settled by Loaded; DataContextChanged covers later binds
        };
        DataContextChanged += (_, _) => WireVoiceBridge();
    }

    // Subscribe ONCE to the Community bridge's commands and the voice page's events.
    private void WireVoiceBridge()
    {
        if (_voiceWired) return;
        if (DataContext is not ShellViewModel vm) return;
        // This returns before setting the flag, so a later Loaded or DataContextChanged can still
        // wire the bridge once Community exists.
        if (vm.Community == null) return;
        _voiceWired = true;

        // VM -> page (commands from the Community bridge)
        vm.Community.SendToVoicePage += json => VoiceHost.PostToPage(json);

        // Leave: page's leave button → VM leave
        VoiceHost.LeaveRequested += (_, _) => vm.Community.LeaveVoiceCommand.Execute(null);

        // Screen share state reported by the page is forwarded to the VM.
        VoiceHost.ScreenStateChanged += (active, sharing) => vm.Community.SetScreenState(active, sharing);
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        // Unchecking the toggle hides the widget popup before settings open.
        BottomUserAreaToggle.IsChecked = false;
        (DataContext as ShellViewModel)?.OpenSettings();
    }

    private void OnOpenTicket(object sender, RoutedEventArgs e)
    {
        AccountToggle.IsChecked = false;
        (DataContext as ShellViewModel)?.OpenTicket("ticket");
    }

    private void OnAccountMenuOpened(object sender, RoutedEventArgs e)
    {
        (DataContext as ShellViewModel)?.OnAccountMenuOpened();
    }

    private void OnOpenFeedback(object sender, RoutedEventArgs e)
    {
        AccountToggle.IsChecked = false;
        (DataContext as ShellViewModel)?.OpenTicket("feedback");
    }

    // The widget panel's collapse buttons only need to hide the popup.
    private void CloseWidgetMenu(object sender, RoutedEventArgs e)
    {
        BottomUserAreaToggle.IsChecked = false;
    }

    // When the widget popup closes, the status and character widgets are collapsed
    // so they come up collapsed the next time it opens.
    private void OnWidgetMenuClosed(object sender, EventArgs e)
    {
        WStatusExp.IsChecked = false;
        WCharExp.IsChecked = false;
    }

    private void OnOpenVoice(object sender, RoutedEventArgs e)
    {
        (DataContext as ShellViewModel)?.OpenVoice();
    }

    private void OnChatInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // With Shift held, Enter falls through unhandled and the input box gets the keystroke.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
        // Enter is marked handled even when SendCommand cannot run, so a plain Enter never reaches
        // the input box.
        e.Handled = true;
        if (DataContext is ShellViewModel vm && vm.ChatVm.SendCommand.CanExecute(null))
            vm.ChatVm.SendCommand.Execute(null);
    }
}
