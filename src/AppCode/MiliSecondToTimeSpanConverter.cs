using System;
using System.Globalization;
using System.Windows.Data;

namespace Collapse.AppCode
{
    /// <summary>
    /// Formats a duration given in milliseconds as minutes, seconds and hundredths for one-way
    /// bindings.
    /// </summary>
    public class MiliSecondToTimeSpanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is long)
            {
                // For example, 83450 becomes "01:23.45"; hours are not shown. Any value that is
                // not a long gives null.
                return TimeSpan.FromMilliseconds((long) value).ToString(@"mm\:ss\.ff");
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
