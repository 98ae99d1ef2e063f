/*
 * Swaps the application's theme at runtime by marking the chosen light or dark XAML dictionary on
 * the UI thread, removing the first merged dictionary whose source path contains "Themes/", then
 * appending the new one.
 */
using System;
using System.Linq;
using System.Windows;

namespace TalneRio
{
    public static class ThemeManager
    {
        public enum ThemeType
        {
            Light,
            Dark
        }

        public static void ApplyTheme(ThemeType theme)
        {
            // Invoke blocks the calling thread until the swap finishes on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dictionaries = Application.Current.Resources.MergedDictionaries;

                // Create new theme dictionary
                var newDict = new ResourceDictionary
                {
                    Source = new Uri(
                        theme == ThemeType.Light
                            ? "Themes/LightTheme.xaml"
                            : "Themes/DarkTheme.xaml",
                        UriKind.Relative)
                };

                // Remove the existing theme dictionary
                var existing = dictionaries.FirstOrDefault(d =>
                    d.Source != null && d.Source.OriginalString.Contains("Themes/"));

                // On the first call, no theme may be merged yet, so the new dictionary is only
                // added.
                if (existing != null)
                {
                    // The new dictionary's path also contains "Themes/", so later calls replace it
                    // instead of stacking themes.
                    dictionaries.Remove(existing);
                }

                // Add it above default styles
                dictionaries.Add(newDict);
            });
        }
    }
}
