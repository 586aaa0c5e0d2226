/*
 * Maps a boolean signed-in state to a WPF image for one-way data binding.
 */
using System;
using System.Windows.Data;

namespace CalvaBex.Viewer
{
    public class BooleanToLoginImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // True selects the logout image and false the login image; a null value cannot be
            // unboxed to bool and throws.
            return new System.Windows.Media.Imaging.BitmapImage(new System.Uri(((bool)value) ? "pack://application:,,,/Resources/logout.png" : "pack://application:,,,/Resources/login.png"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
