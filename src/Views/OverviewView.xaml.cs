/*
 * Code-behind that only loads the overview screen's XAML.
 */
using System.Windows.Controls;

namespace Torsario.Launcher.Views;

public partial class OverviewView : UserControl
{
    public OverviewView()
    {
        InitializeComponent();
    }
}
