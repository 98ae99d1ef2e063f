using Avalonia.Controls;

namespace GarvaRio.Desktop.Views;

/// <summary>
/// Code-behind for the chat window; bindings are declared in the markup.
/// </summary>
public partial class MainWindow : Window
{
}
