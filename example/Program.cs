/*
 * Builds a WPF window holding a CheckedComboBox of three colours and a text kept in step with its
 * SelectedValue, then runs it as the application.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SL.UI.Form.Example
{
    /// <summary>
    /// Opens a window with one CheckedComboBox, two of its colours preset, and a text that
    /// shows its SelectedValue.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF windows and the Application must be created on a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Items show their Value, while SelectedValue uses their Key, so the preset "R,B"
            // names Red and Blue.
            var colours = new CheckedComboBox
            {
                ItemsSource = new[]
                {
                    new KeyValuePair<string, string>("R", "Red"),
                    new KeyValuePair<string, string>("G", "Green"),
                    new KeyValuePair<string, string>("B", "Blue")
                },
                DisplayMemberPath = "Value",
                SelectedValuePath = "Key",
                SelectedValue = "R,B",
                Width = 200
            };
            var selected = new TextBlock();
            // Source points the binding at the control itself, so the text follows later changes
            // to SelectedValue.
            selected.SetBinding(TextBlock.TextProperty, new Binding("SelectedValue") { Source = colours });
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(colours);
            panel.Children.Add(selected);
            // Run blocks until this window closes.
            new Application().Run(new Window { Title = "CheckedComboBox", Width = 320, Height = 240, Content = panel });
        }
    }
}
