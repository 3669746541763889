/*
 * Code-behind for a status popup user control; it only loads its XAML layout.
 */
using System.Windows.Controls;
using System.Windows.Interop;

namespace FenreNix
{
    /// <summary>
    /// Interaction logic for FreedomStatusPopup.xaml
    /// </summary>
    public partial class FreedomStatusPopup : UserControl
    {
        public FreedomStatusPopup()
        {
            InitializeComponent();
        }
    }
}
