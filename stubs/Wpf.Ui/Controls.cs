// Замена (stand-in) библиотеки WPF-UI: окно и простые элементы управления (вид задан в Themes/Generic.xaml)
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// Only Primary and Secondary exist here, while the WPF-UI ControlAppearance also has values
    /// such as Danger, Success and Transparent.
    /// </summary>
    public enum ControlAppearance
    {
        Primary,
        Secondary
    }

    /// <summary>Окно, берущее фон и цвет текста из ресурсов приложения (их кладет ApplicationAccentColorManager.Apply).</summary>
    public class FluentWindow : Window
    {
        /// <summary>
        /// This only binds Background and Foreground to theme resources; the WPF-UI FluentWindow
        /// also sets up a window backdrop and title-bar options, which this stub does not.
        /// </summary>
        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        }
    }

    /// <summary>Кнопка; Appearance = Primary закрашивает ее акцентной кистью.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

        static Button()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
        }

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }
    }

    /// <summary>Поле ввода с подсказкой PlaceholderText, видимой пока поле пустое.</summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

        static TextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }
    }

    /// <summary>Текст цветом темы.</summary>
    public class TextBlock : System.Windows.Controls.TextBlock
    {
        static TextBlock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(typeof(TextBlock)));
        }
    }

    /// <summary>Карточка: заголовок Header слева, содержимое справа.</summary>
    public class CardControl : System.Windows.Controls.ContentControl
    {
        /// <summary>
        /// This derives from ContentControl, so it raises no Click, unlike the WPF-UI CardControl,
        /// which is a ButtonBase.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            nameof(Header), typeof(object), typeof(CardControl), new PropertyMetadata(null));

        static CardControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CardControl), new FrameworkPropertyMetadata(typeof(CardControl)));
        }

        public object? Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }
    }

    /// <summary>Раскрывающаяся панель в виде карточки.</summary>
    public class CardExpander : System.Windows.Controls.Expander
    {
        static CardExpander()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CardExpander), new FrameworkPropertyMetadata(typeof(CardExpander)));
        }
    }

    /// <summary>Переключатель: ToggleButton, нарисованный дорожкой с бегунком.</summary>
    public class ToggleSwitch : ToggleButton
    {
        static ToggleSwitch()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
        }
    }

    /// <summary>Кольцо ожидания: при IsIndeterminate дуга вращается, пока элемент видим.</summary>
    public class ProgressRing : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
            nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing), new PropertyMetadata(false));

        static ProgressRing()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
        }

        public bool IsIndeterminate
        {
            get => (bool)GetValue(IsIndeterminateProperty);
            set => SetValue(IsIndeterminateProperty, value);
        }
    }

    /// <summary>Значок: знак шрифта Segoe Fluent Icons (или Segoe MDL2 Assets) для Symbol.</summary>
    public class SymbolIcon : System.Windows.Controls.TextBlock
    {
        /// <summary>
        /// This uses the system Segoe icon fonts, whereas the WPF-UI SymbolIcon draws from the
        /// Fluent System Icons font that ships with the library.
        /// </summary>
        private static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = ((SymbolRegular)e.NewValue).ToGlyph()));

        public SymbolIcon()
        {
            FontFamily = IconFont;
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }
    }
}
