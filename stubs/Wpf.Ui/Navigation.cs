// Замена (stand-in) библиотеки WPF-UI: навигация между страницами
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

namespace Wpf.Ui.Controls
{
    /// <summary>Левая панель с пунктами MenuItems и область страницы (NavigationViewContentPresenter).</summary>
    public class NavigationView : Control
    {
        private NavigationViewContentPresenter? _presenter;
        private Type? _currentPageType;

        static NavigationView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
        }

        public NavigationView()
        {
            // Щелчок по пункту меню открывает его страницу
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pageType })
                    Navigate(pageType);
            }));
        }

        public IList MenuItems { get; } = new ObservableCollection<object>();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _presenter = GetTemplateChild("PART_NavigationViewContentPresenter") as NavigationViewContentPresenter;
        }

        /// <summary>Создает страницу pageType и показывает ее; пункт с этой страницей становится выделенным.</summary>
        public bool Navigate(Type pageType)
        {
            ApplyTemplate();
            if (_presenter == null || pageType == _currentPageType) return false;

            if (!_presenter.Navigate(Activator.CreateInstance(pageType))) return false;
            _currentPageType = pageType;

            foreach (var item in MenuItems)
            {
                if (item is NavigationViewItem navItem)
                    navItem.IsActive = navItem.TargetPageType == pageType;
            }
            return true;
        }
    }

    /// <summary>Пункт меню навигации: Content — подпись, TargetPageType — тип открываемой страницы.</summary>
    public class NavigationViewItem : ButtonBase
    {
        public static readonly DependencyProperty TargetPageTypeProperty = DependencyProperty.Register(
            nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

        static NavigationViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
        }

        public Type? TargetPageType
        {
            get => (Type?)GetValue(TargetPageTypeProperty);
            set => SetValue(TargetPageTypeProperty, value);
        }

        /// <summary>Открыта ли сейчас страница этого пункта.</summary>
        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }
    }

    /// <summary>Frame без панели навигации и без журнала переходов назад.</summary>
    public class NavigationViewContentPresenter : Frame
    {
        public NavigationViewContentPresenter()
        {
            NavigationUIVisibility = NavigationUIVisibility.Hidden;
            JournalOwnership = JournalOwnership.OwnsJournal;
            Focusable = false;
            Navigated += OnNavigated;
        }

        private void OnNavigated(object sender, NavigationEventArgs e)
        {
            // Frame не передает странице наследуемые свойства окна: цвет текста задаем самой странице
            if (e.Content is Page page && page.ReadLocalValue(Page.ForegroundProperty) == DependencyProperty.UnsetValue)
                page.SetResourceReference(Page.ForegroundProperty, "TextFillColorPrimaryBrush");

            // Прежние страницы не храним: каждая навигация создает страницу заново
            while (CanGoBack)
                RemoveBackEntry();
        }
    }
}
