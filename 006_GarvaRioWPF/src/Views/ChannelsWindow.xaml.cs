using System.Windows;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Browse, join and leave the channels this person can see, and create one where allowed. All the
/// work is in <see cref="ChannelsViewModel"/>; the list loads when the window opens.
/// </summary>
public partial class ChannelsWindow : Window
{
    public ChannelsWindow(ChannelsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
