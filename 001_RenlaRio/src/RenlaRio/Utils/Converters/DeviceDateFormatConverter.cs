/*
 * WPF converter that turns a device record into the text shown for its last USB full update,
 * falling back to the localized FactoryData text whenever there is no real sync date. Only a
 * DeviceDataResponseV2 value bound with a non-null ConverterParameter can produce a date; any
 * other input yields FactoryData. ConvertBack hands its input back unchanged.
 */
using RenlaRio.Utils.WebClient.Objects;
using BravoLin.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace RenlaRio.Utils.Converters
{
    public sealed class DeviceDateFormatConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            

            // A binding without a ConverterParameter always shows FactoryData, even for a valid
            // device; the parameter's value is not otherwise read.
            if (value == null || parameter == null)
            {
               
                return LangResources.FactoryData;
            }



            if (typeof(DeviceDataResponseV2) == value.GetType())
            {
                var device = value as DeviceDataResponseV2;
            


                //have = "/Date(-62135596800000-0100)/"; not have can be the date minvalue + 1 hour (codified in the webclient) = "0001-01-01 01:00:00.000"
                if(device.last_full_update_usb != null)
                {
                    // Compared through ToString in the current culture, so this catches a stored
                    // DateTime.MinValue (ticks 0).
                    if (device.last_full_update_usb.ToString() == new DateTime(0).ToString())
                    {
                        
                        return LangResources.FactoryData;
                    }



                    // Console output only; it does not affect which text is returned.
                    System.Console.WriteLine("datos de sincronizacion" + device.last_full_update_usb.ToString() + " -- " + DateTime.MinValue.AddHours(1).ToString());
                    // la fecha en nube es 0001-01-01 01:00:00.000

                    // cuando viene de factoria la fecha (ultima sinc con datos) es 0 y la de sinconizacion es "/Date(-62135596800000-0100)/" hay que convertirla
                    if (device.update_source != null)
                    {
                        // An update_source of 0 means factory data, so any stored date is ignored.
                        if (device.update_source == 0)
                        {
                            return LangResources.FactoryData;
                        }
                    }
               
                    // Exact comparison: a placeholder arriving with another offset, e.g.
                    // 0001-01-01 02:00:00, is not caught here and is shown as a date.
                    if (device.last_full_update_usb == DateTime.MinValue.AddHours(1))
                    {
                        return LangResources.FactoryData;
                    }


                    // Formatted with the thread's current culture, not the culture argument passed
                    // to Convert.
                    return device.last_full_update_usb.ToString();
                }

              
              
            }


            return LangResources.FactoryData;
            
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
