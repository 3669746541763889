using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Converts GDI icons for use in WPF.
    /// </summary>
    public static class IconUtility
    {
        /// <summary>
        /// A WPF copy of the icon at its own size; the icon itself is left to the caller.
        /// </summary>
        public static ImageSource ToImageSource(this Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
