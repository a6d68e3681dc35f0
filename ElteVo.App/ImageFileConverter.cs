using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ElteVo.App
{
    /// <summary>
    /// Turns an image file's path into a bitmap that is read whole at once, so the file is closed
    /// afterwards and its session folder can still be overwritten or deleted.
    /// </summary>
    public class ImageFileConverter : IValueConverter
    {
        public static BitmapSource LoadBitmapWithoutLocking(string path)
        {
            var src = new BitmapImage();
            src.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards;
            // Freeze makes the bitmap immutable.
            src.CacheOption = BitmapCacheOption.OnLoad;
            // The file can change under the same path, e.g. after a crop, so no cached copy is used.
            src.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            src.UriSource = new Uri(path);
            src.EndInit();
            src.Freeze();
            return src;
        }

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing or unreadable file shows no image.
            try
            {
                return value is string path && File.Exists(path) ? LoadBitmapWithoutLocking(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
