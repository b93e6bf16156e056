/*
 * Converter that shows an element only when the bound security type is exactly "WPA/WPA2
 * Enterprise", collapsing it so it takes no layout space for every other value, including null,
 * non-strings or differently cased text. ConvertBack throws, so bindings must be one-way.
 */
using BravoLin.Properties;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using RenlaRio.Utils.Logging;

namespace RenlaRio.Utils.Converters
{
    public class SecurityTypeCertToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value as string == "WPA/WPA2 Enterprise")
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
