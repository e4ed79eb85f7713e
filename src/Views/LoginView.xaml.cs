/*
 * Code-behind for the login form that copies the PasswordBox text into LoginViewModel.Password.
 */
using System.Windows;
using System.Windows.Controls;
using Torsario.Launcher.ViewModels;

namespace Torsario.Launcher.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm && sender is PasswordBox pb)
            vm.Password = pb.Password;
    }
}
