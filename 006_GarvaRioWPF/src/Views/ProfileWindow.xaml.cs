using System.Windows;
using System.Windows.Input;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Shows a user's profile. Pure display: the user is the data context, and
/// close returns to the chat.
/// </summary>
public partial class ProfileWindow : Window
{
    public ProfileWindow(ChatUser user)
    {
        InitializeComponent();
        DataContext = user;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Esc closes.
        if (e.Key == Key.Escape)
            Close();
    }

    /// <summary>Copies the email, if the user has one.</summary>
    private void CopyEmailButton_Click(object sender, RoutedEventArgs e)
    {
        // Without an email nothing is copied and the notice is not shown.
        if (DataContext is not ChatUser user || string.IsNullOrEmpty(user.Email))
            return;

        // Clipboard.SetText throws when given null, so the check above is needed before this call.
        Clipboard.SetText(user.Email);
        CopiedNotice.Visibility = Visibility.Visible;

        // Hide the notice again after a short while.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // Each click starts its own timer, and each one stops itself after hiding the notice once.
        timer.Tick += (_, _) =>
        {
            CopiedNotice.Visibility = Visibility.Collapsed;
            timer.Stop();
        };
        timer.Start();
    }
}
