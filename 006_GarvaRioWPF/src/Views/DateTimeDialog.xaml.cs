/*
 * Shows a date-and-time prompt whose state lives in a DateTimeDialogViewModel, read back through
 * ViewModel.
 */
using System;
using System.Windows;
using GarvaRio.Core.ViewModels;

namespace GarvaRio.WPF.Views
{
    public partial class DateTimeDialog : Window
    {
        public DateTimeDialogViewModel ViewModel => (DateTimeDialogViewModel)DataContext;

        public DateTimeDialog(string title, DateTime defaultTime)
        {
            InitializeComponent();
            var viewModel = new DateTimeDialogViewModel(title, defaultTime);
            // Setting DialogResult closes the modal window with the view model's result.
            viewModel.RequestClose = result => DialogResult = result;
            DataContext = viewModel;
        }

    }
}
