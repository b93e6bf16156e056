/*
 * Converter that makes an element visible only for the security types "WPA/WPA2 Personal" and
 * "WEP", matched exactly and case-sensitively; any other value, null or non-string input collapses
 * it so it takes no layout space. ConvertBack throws, so bindings must be one-way.
 */
using BravoLin.Properties;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using RenlaRio.Utils.Logging;

namespace RenlaRio.Utils.Converters
{
    public class SecurityTypePwsToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var val = value as string;
            if (val == "WPA/WPA2 Personal" || val == "WEP")
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {

            throw new NotImplementedException();

        }
    }
}
