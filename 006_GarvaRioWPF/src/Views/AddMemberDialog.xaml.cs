/*
 * Shows a view model that is built from the title, the users to choose from, and whether to offer
 * the history option. The window closes with whatever result the view model reports.
 */
using System.Collections.Generic;
using System.Windows;
using GarvaRio.Core.ViewModels;
using Telnotor.Common.Models;

namespace GarvaRio.WPF.Views;

public partial class AddMemberDialog : Window
{
    /// <summary>
    /// Casts the DataContext, which the constructor has already set to this view model.
    /// </summary>
    public AddMemberDialogViewModel ViewModel => (AddMemberDialogViewModel)DataContext;

    public AddMemberDialog(string title, IEnumerable<ChatUser> availableUsers, bool showHistoryOption = false)
    {
        InitializeComponent();
        var vm = new AddMemberDialogViewModel(title, availableUsers, showHistoryOption);
        // Setting DialogResult closes a window that was opened with ShowDialog and passes the
        // result back.
        vm.RequestClose = result => { DialogResult = result; };
        DataContext = vm;
    }
}
