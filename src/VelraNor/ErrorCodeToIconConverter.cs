/*
 * Turns a log severity from a binding into a status icon, loaded from the application's packaged
 * Resources images; the conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace VelraNor
{
    public class ErrorCodeToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any number System.Convert.ToInt32 accepts is cast directly to LogLevel. Values
            // outside the three named levels reach the default branch and show the information
            // icon.
            LogEntry.LogLevel level = (LogEntry.LogLevel)System.Convert.ToInt32(value);

            return level switch
            {
                LogEntry.LogLevel.Success => new BitmapImage(new Uri("pack://application:,,,/Resources/check.png")),
                LogEntry.LogLevel.Error => new BitmapImage(new Uri("pack://application:,,,/Resources/delete.png")),
                LogEntry.LogLevel.Warning => new BitmapImage(new Uri("pack://application:,,,/Resources/alert.png")),
                _ => new BitmapImage(new Uri("pack://application:,,,/Resources/information.png")),
            };
        }

        /// <summary>
        /// Converting back always throws, so bindings that use this converter must never write back
        /// to their source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
