/*
 * Shows a modal picker of people, sorted by display name, and returns the checked ones along with
 * the history-sharing choice. The set of chosen ids persists across searches, and Render rebuilds
 * the rows from it on each keystroke. Count keeps the label and the Add button in step with that
 * set. Only Add writes the result, so closing any other way returns a null list and false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Telnotor.Common.Models;
using GarvaRio.Desktop.Services;

namespace GarvaRio.Desktop.Views;

/// <summary>A searchable multi-select of people with checkboxes. Returns the selection.</summary>
public static class UserPickerDialog
{
	/// <param name="showHistoryOption">Offer sharing previous conversation history.</param>
	public static async Task<(List<ChatUser> Selected, bool ShareHistory)> SelectAsync(
		string title, IEnumerable<ChatUser> users, bool showHistoryOption)
	{
		var all = users.OrderBy(u => u.DisplayName).ToList();
		var chosen = new HashSet<Guid>();
		// Stays at a null list and false unless Add is clicked, so callers must treat a null
		// Selected as cancelled.
		var result = (Selected: (List<ChatUser>)null!, Share: false);

		var search = new TextBox { PlaceholderText = "Search people" };
		var list = new StackPanel { Spacing = 2 };
		var count = new TextBlock { Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center };
		var history = new CheckBox
		{
			Content = "Share previous chat history",
			IsVisible = showHistoryOption
		};
		var ok = new Button { Content = "Add", Classes = { "accent" }, MinWidth = 90, IsEnabled = false };
		var cancel = new Button { Content = "Cancel", MinWidth = 90 };

		// Each text change rebuilds the whole row list rather than hiding rows.
		search.TextChanged += (_, _) => Render();
		Render();
		Count();

		var window = new Window
		{
			Title = title,
			Width = 420,
			Height = 560,
			CanResize = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner
		};
		ok.Click += (_, _) =>
		{
			// Filtering all rather than listing chosen keeps the result in display-name order, not
			// the order the boxes were checked.
			result = (all.Where(u => chosen.Contains(u.Id)).ToList(),
				history.IsChecked == true);
			window.Close();
		};
		cancel.Click += (_, _) => window.Close();

		var footer = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			HorizontalAlignment = HorizontalAlignment.Right
		};
		footer.Children.Add(cancel);
		footer.Children.Add(ok);

		var countRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		countRow.Children.Add(count);
		Grid.SetColumn(footer, 1);
		countRow.Children.Add(footer);

		var root = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
			Margin = new Avalonia.Thickness(20)
		};
		root.Children.Add(new TextBlock
		{
			Text = title,
			FontSize = 16,
			FontWeight = FontWeight.SemiBold,
			Margin = new Avalonia.Thickness(0, 0, 0, 12)
		});
		Grid.SetRow(search, 1);
		root.Children.Add(search);
		var scroll = new ScrollViewer { Content = list, Margin = new Avalonia.Thickness(0, 10) };
		Grid.SetRow(scroll, 2);
		root.Children.Add(scroll);
		Grid.SetRow(history, 3);
		root.Children.Add(history);
		Grid.SetRow(countRow, 4);
		root.Children.Add(countRow);
		window.Content = root;

		// With no visible main window there is no owner, so the dialog opens non-modally and the
		// method waits on its Closed event instead.
		var owner = MacPaths.MainWindow;
		if (owner is not null && owner.IsVisible)
		{
			await window.ShowDialog(owner);
		}
		else
		{
			// Fallback: non-modal.
			var done = new TaskCompletionSource();
			// TrySetResult tolerates a second Closed event without throwing.
			window.Closed += (_, _) => done.TrySetResult();
			window.Show();
			await done.Task;
		}
		return result;

		void Count()
		{
			// Add stays disabled until at least one person is checked, so a returned Selected list
			// is never empty.
			count.Text = chosen.Count == 0 ? "Nobody selected" : $"{chosen.Count} selected";
			ok.IsEnabled = chosen.Count > 0;
		}

		void Render()
		{
			// Old rows and their checkbox handlers are discarded, so checked state must come from
			// chosen, not from the controls.
			list.Children.Clear();
			// A null or whitespace-only query counts as empty and lists everyone; otherwise name
			// or email must contain it, ignoring case.
			var q = search.Text?.Trim() ?? string.Empty;
			foreach (var u in all.Where(u =>
				         q.Length == 0 ||
				         u.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
				         (u.Email ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)))
			{
				// IsChecked is set before the handler is attached, so restoring a row does not
				// fire a change back into chosen.
				var box = new CheckBox
				{
					IsChecked = chosen.Contains(u.Id),
					VerticalAlignment = VerticalAlignment.Center
				};
				box.IsCheckedChanged += (_, _) =>
				{
					if (box.IsChecked == true)
					{
						chosen.Add(u.Id);
					}
					else
					{
						chosen.Remove(u.Id);
					}

					Count();
				};

				// Takes the first letter of up to two space-separated words, upper-cased: "ada
				// lovelace byron" gives "AL", a single word gives one letter.
				var initials = string.Concat(u.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
					.Take(2).Select(p => char.ToUpperInvariant(p[0])));
				var row = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 10,
					Margin = new Avalonia.Thickness(0, 3),
					Children =
					{
						box,
						new Border
						{
							Width = 30,
							Height = 30,
							CornerRadius = new Avalonia.CornerRadius(15),
							Background = new SolidColorBrush(Color.Parse("#1565C0")),
							Child = new TextBlock
							{
								Text = initials,
								Foreground = Brushes.White,
								FontSize = 11,
								HorizontalAlignment = HorizontalAlignment.Center,
								VerticalAlignment = VerticalAlignment.Center
							}
						},
						new StackPanel
						{
							VerticalAlignment = VerticalAlignment.Center,
							Children =
							{
								new TextBlock { Text = u.DisplayName, FontWeight = FontWeight.SemiBold },
								new TextBlock { Text = u.Email, FontSize = 11, Opacity = 0.6 }
							}
						}
					}
				};
				list.Children.Add(row);
			}
		}
	}
}
