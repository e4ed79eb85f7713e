/*
 * Code-behind for the voice view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Torsario.Launcher.Views;

public partial class VoiceView : UserControl
{
    public VoiceView()
    {
        InitializeComponent();
    }
}
