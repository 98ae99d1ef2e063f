using Avalonia.Controls;

namespace GarvaRio.Desktop.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// Code-behind for the chat window; bindings are declared in the markup.
	/// </summary>
	public MainWindow()
	{
		// Loads the compiled markup; named controls like MessageList exist only afterwards.
		InitializeComponent();
	}
}
