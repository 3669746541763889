using System.Windows;

namespace FenreNix.Views
{
    /// <summary>
    /// Interaction logic for LockedModePopup.xaml. Explains locked mode before it is turned on;
    /// the caller turns strong mode off while this window is open, and only the confirm button
    /// turns it back on.
    /// </summary>
    public partial class LockedModePopup : Window
    {
        private readonly StatusViewModel statusViewModel;

        public LockedModePopup(StatusViewModel statusViewModel)
        {
            InitializeComponent();

            this.statusViewModel = statusViewModel;
        }

        private void TurnOnButton_Click(object sender, RoutedEventArgs e)
        {
            statusViewModel.StrongModeEnabled = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
