/*
 * Converter that inverts a boolean binding value, so true gives false; any non-bool input, null
 * included, gives false. ConvertBack throws, so it suits one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using RenlaRio.Utils.Logging;

namespace RenlaRio.Utils.Converters
{
    public class EnableAutoIp : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                bool thisDhcp = (bool)value;
                return !thisDhcp;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {

            throw new NotImplementedException();

        }
    }
}
