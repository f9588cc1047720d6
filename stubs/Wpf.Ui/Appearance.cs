// Замена (stand-in) библиотеки WPF-UI: тема и акцентный цвет приложения
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance
{
    // Приложение использует только темную тему
    public enum ApplicationTheme
    {
        Dark
    }

    public static class ApplicationAccentColorManager
    {
        // Кисти темной темы, которые читают элементы Wpf.Ui
        private static readonly (string Key, Color Color)[] ThemeBrushes =
        {
            ("ApplicationBackgroundBrush", Color.FromArgb(0xFF, 0x14, 0x17, 0x1D)),
            ("TextFillColorPrimaryBrush", Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF)),
            ("TextFillColorSecondaryBrush", Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF)),
            ("CardBackgroundFillColorDefaultBrush", Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF)),
            ("ControlFillColorDefaultBrush", Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)),
            ("ControlStrokeColorDefaultBrush", Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF)),
            ("SmokeFillColorDefaultBrush", Color.FromArgb(0x99, 0x00, 0x00, 0x00))
        };

        /// <summary>
        /// Кладет в ресурсы приложения акцентные кисти, построенные от systemAccent, и кисти темной темы,
        /// если приложение не задало их само, и подключает темные стили стандартных элементов (Themes/Controls.xaml).
        /// systemGlassColor заменой не используется.
        /// </summary>
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Dark, bool systemGlassColor = false)
        {
            var app = Application.Current;
            if (app == null) return;

            foreach (var (key, color) in ThemeBrushes)
            {
                if (app.TryFindResource(key) == null)
                    app.Resources[key] = CreateBrush(color);
            }
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri("pack://application:,,,/Wpf.Ui;component/Themes/Controls.xaml") });

            // Текст акцентом на темном фоне осветляем, чтобы читался
            var accentText = Mix(systemAccent, Colors.White, 0.45);
            double luminance = (0.299 * systemAccent.R + 0.587 * systemAccent.G + 0.114 * systemAccent.B) / 255.0;

            app.Resources["AccentFillColorDefaultBrush"] = CreateBrush(systemAccent);
            app.Resources["AccentTextFillColorPrimaryBrush"] = CreateBrush(accentText);
            app.Resources["TextOnAccentFillColorPrimaryBrush"] = CreateBrush(luminance > 0.6 ? Colors.Black : Colors.White);
        }

        private static Color Mix(Color from, Color to, double amount)
        {
            byte Channel(byte a, byte b) => (byte)(a + (b - a) * amount);
            return Color.FromRgb(Channel(from.R, to.R), Channel(from.G, to.G), Channel(from.B, to.B));
        }

        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
