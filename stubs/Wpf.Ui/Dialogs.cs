// Замена (stand-in) библиотеки WPF-UI: окно сообщения и диалог поверх страницы
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// There is no Secondary value, unlike the WPF-UI MessageBoxResult, since this stub shows no
    /// secondary button.
    /// </summary>
    public enum MessageBoxResult
    {
        None,
        Primary
    }

    /// <summary>
    /// ContentDialogResult and ContentDialogButton below also lack the Secondary member that WPF-UI
    /// defines for them.
    /// </summary>
    public enum ContentDialogResult
    {
        None,
        Primary
    }

    public enum ContentDialogButton
    {
        Primary,
        Close
    }

    /// <summary>Модальное окно сообщения: Title, Content и кнопки PrimaryButtonText (если задан) и CloseButtonText.</summary>
    public class MessageBox : Window
    {
        public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
            nameof(PrimaryButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
            nameof(CloseButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata("Закрыть"));

        private MessageBoxResult _result = MessageBoxResult.None;

        static MessageBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBox), new FrameworkPropertyMetadata(typeof(MessageBox)));
        }

        public string PrimaryButtonText
        {
            get => (string)GetValue(PrimaryButtonTextProperty);
            set => SetValue(PrimaryButtonTextProperty, value);
        }

        public string CloseButtonText
        {
            get => (string)GetValue(CloseButtonTextProperty);
            set => SetValue(CloseButtonTextProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_PrimaryButton") is System.Windows.Controls.Button primary)
                primary.Click += (s, e) => CloseWith(MessageBoxResult.Primary);
            if (GetTemplateChild("PART_CloseButton") is System.Windows.Controls.Button close)
                close.Click += (s, e) => CloseWith(MessageBoxResult.None);
        }

        /// <summary>Показывает окно модально поверх активного (или главного) окна; Primary — если нажата основная кнопка.</summary>
        public Task<MessageBoxResult> ShowDialogAsync()
        {
            var app = Application.Current;
            var owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w != this && w.IsActive) ?? app?.MainWindow;
            if (owner != null && owner != this && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            ShowDialog();
            return Task.FromResult(_result);
        }

        private void CloseWith(MessageBoxResult result)
        {
            _result = result;
            Close();
        }
    }

    /// <summary>Диалог, показываемый поверх страницы внутри переданного ContentPresenter.</summary>
    public class ContentDialog : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(object), typeof(ContentDialog), new PropertyMetadata(null));

        public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
            nameof(PrimaryButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
            nameof(CloseButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata("Закрыть"));

        public static readonly DependencyProperty DefaultButtonProperty = DependencyProperty.Register(
            nameof(DefaultButton), typeof(ContentDialogButton), typeof(ContentDialog), new PropertyMetadata(ContentDialogButton.Primary));

        public static readonly DependencyProperty IsPrimaryButtonEnabledProperty = DependencyProperty.Register(
            nameof(IsPrimaryButtonEnabled), typeof(bool), typeof(ContentDialog), new PropertyMetadata(true));

        private readonly ContentPresenter _host;
        private TaskCompletionSource<ContentDialogResult>? _completion;

        static ContentDialog()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentDialog), new FrameworkPropertyMetadata(typeof(ContentDialog)));
        }

        public ContentDialog(ContentPresenter host)
        {
            _host = host;
        }

        public object? Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string PrimaryButtonText
        {
            get => (string)GetValue(PrimaryButtonTextProperty);
            set => SetValue(PrimaryButtonTextProperty, value);
        }

        public string CloseButtonText
        {
            get => (string)GetValue(CloseButtonTextProperty);
            set => SetValue(CloseButtonTextProperty, value);
        }

        public ContentDialogButton DefaultButton
        {
            get => (ContentDialogButton)GetValue(DefaultButtonProperty);
            set => SetValue(DefaultButtonProperty, value);
        }

        public bool IsPrimaryButtonEnabled
        {
            get => (bool)GetValue(IsPrimaryButtonEnabledProperty);
            set => SetValue(IsPrimaryButtonEnabledProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_PrimaryButton") is System.Windows.Controls.Button primary)
                primary.Click += (s, e) => Hide(ContentDialogResult.Primary);
            if (GetTemplateChild("PART_CloseButton") is System.Windows.Controls.Button close)
                close.Click += (s, e) => Hide(ContentDialogResult.None);
        }

        /// <summary>Кладет диалог (затемнение и карточку) в host; завершается, когда нажата одна из кнопок.</summary>
        public Task<ContentDialogResult> ShowAsync()
        {
            // This takes no cancellation token, unlike the WPF-UI ShowAsync, so a shown dialog
            // ends only when one of its buttons is clicked.
            _completion = new TaskCompletionSource<ContentDialogResult>();
            _host.Content = this;
            return _completion.Task;
        }

        /// <summary>
        /// This only clears the host and completes the task; the WPF-UI ContentDialog also raises
        /// Closing and Closed events, which this stub does not define.
        /// </summary>
        private void Hide(ContentDialogResult result)
        {
            _host.Content = null;
            _completion?.TrySetResult(result);
        }
    }
}
