using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxtaTia.Services
{
    /// <summary>
    /// Иконки файлов для списков (автозагрузка, приложения).
    /// </summary>
    public static class IconHelper
    {
        /// <summary>
        /// Возвращает связанную с файлом иконку в виде замороженного ImageSource (можно передавать между потоками)
        /// или null, если иконку получить не удалось.
        /// </summary>
        public static ImageSource? GetFileIcon(string path)
        {
            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon == null) return null;

                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            catch (Exception ex)
            {
                LogService.LogError($"[Иконки] Не удалось получить иконку файла {path}", ex);
                return null;
            }
        }
    }
}
