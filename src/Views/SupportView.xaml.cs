/*
 * Keeps the support thread scrolled to its newest message by calling ScrollToEnd whenever the
 * bound SupportViewModel raises MessagesChanged; the handler follows DataContext changes and is
 * dropped on unload.
 */
using Torsario.Launcher.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Torsario.Launcher.Views;

public partial class SupportView : UserControl
{
    private SupportViewModel _vm;

    public SupportView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous model before taking the new one.
            if (_vm != null) _vm.MessagesChanged -= ScrollToEnd;
            _vm = DataContext as SupportViewModel;
            if (_vm != null) _vm.MessagesChanged += ScrollToEnd;
        };
        Unloaded += (_, _) => { if (_vm != null) _vm.MessagesChanged -= ScrollToEnd; };
        // Unloaded drops the handler, so Loaded re-binds it — removing first dedupes
        // across repeated Loaded fires.
        Loaded += (_, _) =>
        {
            if (_vm != null)
            {
                _vm.MessagesChanged -= ScrollToEnd;
                _vm.MessagesChanged += ScrollToEnd;
            }
        };
    }

    private void ScrollToEnd()
    {
        // Background priority runs after layout, so the scroll reaches messages just added.
        Dispatcher.BeginInvoke(new Action(() => ThreadScroll.ScrollToEnd()), DispatcherPriority.Background);
    }
}
