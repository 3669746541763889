/*
 * Shows a window listing the given blocked site strings, one list item each.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FenreNix
{
    /// <summary>
    /// Interaction logic for BlockedSitesWindow.xaml
    /// </summary>
    public partial class BlockedSitesWindow : Window
    {
        public BlockedSitesWindow()
        {
            InitializeComponent();
        }

        public void SetBlockedSitesList(List<string> blockedSitesList)
        {
            // Clearing first means a repeated call replaces the list instead of appending to it.
            BlockedSitesListbox.Items.Clear();
            foreach (string url in blockedSitesList)
            {
                BlockedSitesListbox.Items.Add(url);
            }
        }
    }
}
