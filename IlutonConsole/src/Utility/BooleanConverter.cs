/*
 * Maps the text "yes" and "no", in any casing, to true and false for WPF bindings; every other
 * value, null included, converts to false, and ConvertBack returns "no" for anything but true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Com.Ixrevio.Iluton.IlutonConsole.Utility
{
    public class BooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
          CultureInfo culture)
        {
            switch (value?.ToString().ToLower())
            {
                case "yes": return true;
                case "no": return false;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
          CultureInfo culture)
        {
            if (value is bool)
            {
                if ((bool)value) return "yes";
                else return "no";
            }
            else return "no";
        }
    }
}
