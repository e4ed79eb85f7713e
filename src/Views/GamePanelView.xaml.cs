/*
 * Code-behind that only loads the game panel's XAML.
 */
using System.Windows.Controls;

namespace Torsario.Launcher.Views;

public partial class GamePanelView : UserControl
{
    public GamePanelView()
    {
        InitializeComponent();
    }
}
