/*
 * Code-behind for the equipment screen that forwards a clicked search result to the view model's
 * pick command.
 */
using System.Windows;
using System.Windows.Controls;
using Torsario.Launcher.ViewModels;

namespace Torsario.Launcher.Views;

public partial class EquipmentView : UserControl
{
    public EquipmentView()
    {
        InitializeComponent();
    }

    private void OnPickResult(object sender, RoutedEventArgs e)
    {
        // Runs only for an EquipSearchItem sender when the command accepts it.
        if (sender is FrameworkElement fe && fe.DataContext is EquipSearchItem item
            && DataContext is EquipmentViewModel vm && vm.PickResultCommand.CanExecute(item))
            vm.PickResultCommand.Execute(item);
    }
}
