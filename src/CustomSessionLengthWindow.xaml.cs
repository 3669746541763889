/*
 * Window for choosing a custom session length in hours and minutes. Each selection change writes
 * the total minutes into the start button's CommandParameter, and the command bound to that button
 * receives it. The constructor fills both combo boxes, preselects the given length, and places the
 * window beside the mouse pointer on the primary screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Serilog;

namespace FenreNix
{
    /// <summary>
    /// Interaction logic for CustomSessionLengthWindow.xaml
    /// </summary>
    public partial class CustomSessionLengthWindow : Window
    {
        public CustomSessionLengthWindow(int sessionTime = 30)
        {
            InitializeComponent();

            MouseDown += Window_MouseDown;

            hoursComboBox.Items.Clear();

            for (int hourItem = 0; hourItem < 24; hourItem++)
            {
                hoursComboBox.Items.Add(hourItem);
            }

            minutesComboBox.Items.Clear();

            // Minute choices are 0 to 5, then 10 to 55 in steps of 5.
            for (int minuteItem = 0; minuteItem <= 5; minuteItem++)
            {
                minutesComboBox.Items.Add(minuteItem);
            }

            for (int minuteItem = 10; minuteItem < 60; minuteItem += 5)
            {
                minutesComboBox.Items.Add(minuteItem);
            }

            // For example, 95 gives 1 h 35 m. For 92, 32 is not in the minute list, so
            // SelectedIndex stays -1 and falls back to 0. Lengths of 1440 or more likewise reset
            // hours to 0.
            var h = sessionTime / 60;
            var m = sessionTime % 60;

            hoursComboBox.SelectedValue = h;
            minutesComboBox.SelectedValue = m;

            if (hoursComboBox.SelectedIndex < 0)
            {
                hoursComboBox.SelectedIndex = 0;
            }

            if (minutesComboBox.SelectedIndex < 0)
            {
                minutesComboBox.SelectedIndex = 0;
            }

            // Calculate where to display window and how to make it look good
            var mousePosition = System.Windows.Forms.Control.MousePosition;
            // Puts the window's bottom-right corner at the pointer, clamped so it stays 100 units
            // from the primary screen edges.
            var pad = 100;
            var minX = pad;
            var minY = pad;
            var maxX = SystemParameters.PrimaryScreenWidth - Width - pad;
            var maxY = SystemParameters.PrimaryScreenHeight - Height - pad;
            Top = Math.Min(Math.Max(mousePosition.Y - (Height), minY), maxY);
            Left = Math.Min(Math.Max(mousePosition.X - (Width), minX), maxX);
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var hour = Convert.ToInt32(hoursComboBox.SelectedValue);
            var minute = Convert.ToInt32(minutesComboBox.SelectedValue);

            // A zero length is not allowed: 0 h 0 m is moved to index 1, which is 1 minute.
            if (hour == 0 && minute == 0)
            {
                minutesComboBox.SelectedIndex = 1;
                minute = 1;
            }
            Log.Debug($"Selection changed: {hour}h {minute}m");
            // Total minutes; for example, 2 h 15 m gives 135.
            startSessionButton.CommandParameter = (hour * 60) + minute;

            if (hour == 1)
            {
                hoursLabel.Content = "hour";
            }
            else
            {
                hoursLabel.Content = "hours";
            }

            if (minute == 1)
            {
                minutesLabel.Content = "minute";
            }
            else
            {
                minutesLabel.Content = "minutes";
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
