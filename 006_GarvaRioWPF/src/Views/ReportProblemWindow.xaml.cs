/*
 * Binds a problem-report dialog to its view model, closes when the view model asks, unsubscribes
 * once closed, and can swap itself for the report list.
 */
using System.Windows;
using System.Windows.Controls;
using GarvaRio.Core.ViewModels;
using GarvaRio.WPF.Services;

namespace GarvaRio.WPF.Views;

public partial class ReportProblemWindow : Window
{
    public ReportProblemWindow(ReportProblemViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
        Closed += (_, _) => vm.RequestClose -= Close;
        Loaded += (_, _) => TitleBox.Focus();
    }

    private void MyReports_Click(object sender, RoutedEventArgs e)
    {
        // Read before closing so the reports window opens with the same owner.
        var owner = Owner;
        Close();
        SupportUi.OpenMyReports(owner);
    }
}
