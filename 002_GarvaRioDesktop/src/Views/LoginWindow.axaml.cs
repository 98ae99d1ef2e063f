/*
 * Login window whose view-model constructor chains to the parameterless one, so the XAML controls
 * are loaded before the LoginViewModel becomes their DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    public LoginWindow(LoginViewModel vm) : this()
    {
        DataContext = vm;
    }
}
