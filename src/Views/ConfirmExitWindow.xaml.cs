/*
 * Modal dialog that stores the user's pick in Choice and closes through DialogResult. Exit and
 * Logout return true, Cancel returns false, and Escape takes the cancel path.
 */
using System.Windows;
using System.Windows.Input;

namespace Torsario.Launcher.Views;

public enum ExitChoice { Exit, Logout, Cancel }

public partial class ConfirmExitWindow : Window
{
    /// <summary>
    /// Starts as Exit, the enum's default, so a window closed any other way still reads Exit with
    /// DialogResult false.
    /// </summary>
    public ExitChoice Choice { get; private set; }

    public ConfirmExitWindow()
    {
        InitializeComponent();
        // Escape = İPTAL.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) OnCancel(this, new RoutedEventArgs()); };
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        Choice = ExitChoice.Exit;
        DialogResult = true;
    }

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        Choice = ExitChoice.Logout;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Choice = ExitChoice.Cancel;
        DialogResult = false;
    }
}
