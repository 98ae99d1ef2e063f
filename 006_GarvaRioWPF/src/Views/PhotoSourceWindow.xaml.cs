using System.Windows;

namespace GarvaRio.WPF.Views;

/// <summary>Asks where a new profile photo comes from: the camera or a picture file.</summary>
public partial class PhotoSourceWindow : Window
{
    /// <summary>-1 until a choice is clicked, so closing the window any other way reads as dismissed.</summary>
    private int _choice = -1;

    private PhotoSourceWindow()
    {
        InitializeComponent();
    }

    /// <summary>Shows the question modally; 0 = take a photo, 1 = choose a file, -1 = dismissed.</summary>
    public static int Ask()
    {
        var window = new PhotoSourceWindow();
        if (Application.Current.MainWindow is { IsVisible: true } owner) window.Owner = owner;
        window.ShowDialog();
        return window._choice;
    }

    private void Choice_Click(object sender, RoutedEventArgs e)
    {
        _choice = int.Parse((string)((FrameworkElement)sender).Tag);
        DialogResult = true;
    }
}
