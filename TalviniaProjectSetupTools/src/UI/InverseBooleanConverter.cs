/*
 * A WPF value converter that negates a bool in both directions, so a control can bind to the
 * opposite of a flag; any non-bool value converts to false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Talvinia.ProjectSetupTools.UI
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return !b;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
            {
                return !b;
            }
            return false;
        }
    }
}
