// Замена (stand-in) библиотеки WPF-UI: тема и акцентный цвет приложения
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Dark,
        Light
    }

    public static class ApplicationAccentColorManager
    {
        // Кисти темы, которые читают элементы Wpf.Ui: (ключ, темная тема, светлая тема)
        private static readonly (string Key, Color Dark, Color Light)[] ThemeBrushes =
        {
            ("ApplicationBackgroundBrush", Color.FromArgb(0xFF, 0x14, 0x17, 0x1D), Color.FromArgb(0xFF, 0xF3, 0xF3, 0xF3)),
            ("TextFillColorPrimaryBrush", Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), Color.FromArgb(0xE4, 0x00, 0x00, 0x00)),
            ("TextFillColorSecondaryBrush", Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x9E, 0x00, 0x00, 0x00)),
            ("CardBackgroundFillColorDefaultBrush", Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF), Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
            ("ControlFillColorDefaultBrush", Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF), Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
            ("ControlStrokeColorDefaultBrush", Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x29, 0x00, 0x00, 0x00)),
            ("SmokeFillColorDefaultBrush", Color.FromArgb(0x99, 0x00, 0x00, 0x00), Color.FromArgb(0x4D, 0x00, 0x00, 0x00))
        };

        /// <summary>
        /// Кладет в ресурсы приложения акцентные кисти, построенные от systemAccent, и кисти выбранной темы,
        /// если приложение не задало их само. systemGlassColor заменой не используется.
        /// </summary>
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool systemGlassColor = false)
        {
            var app = Application.Current;
            if (app == null) return;

            bool dark = applicationTheme == ApplicationTheme.Dark;

            foreach (var (key, darkColor, lightColor) in ThemeBrushes)
            {
                if (app.TryFindResource(key) == null)
                    app.Resources[key] = CreateBrush(dark ? darkColor : lightColor);
            }

            // Текст акцентом: на темном фоне осветляем, на светлом затемняем, чтобы читался
            var accentText = dark ? Mix(systemAccent, Colors.White, 0.45) : Mix(systemAccent, Colors.Black, 0.3);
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
