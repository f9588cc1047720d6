// ВРЕМЕННЫЙ каркас: заменяется полной реализацией
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
namespace Wpf.Ui.Appearance {
  public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }
  public static class ApplicationAccentColorManager { public static void Apply(Color c, ApplicationTheme t, bool s) {} }
}
namespace Wpf.Ui.Controls {
  public enum SymbolRegular { Empty, AppGeneric20, ArrowCircleDown24, Bot20, Box24, Bug24, Calculator20, Camera20, Chat20, Checkmark24, CheckmarkCircle24, Clock24, ClockAlarm20, CloudArrowUp24, Comment20, Copy24, Cube20, Cut20, DataUsage24, Delete24, DesktopPulse20, DeveloperBoard20, DismissCircle24, Document20, Document24, DocumentText20, ErrorCircle24, Folder24, Gamepad24, Games20, Glasses20, Globe20, Globe24, GroupList24, HourglassHalf24, Image20, Image24, Key20, Lightbulb20, Mail20, MailSettings24, Map20, Mic20, MovieClapper20, MoviesAndTv20, MusicNote220, News20, Note20, PaintBrush20, People20, PeopleShield24, PersonVoice20, Phone20, Power24, QuestionCircle20, Record20, Search20, Search24, Server24, ShareScreenPerson24, Shield24, SlideLink24, Storage24, StoreMicrosoft20, TaskListLtr20, Video20, VideoClip20, WeatherCloudy20, WifiOff24, WindowArrowUp24, WindowConsole20 }
  public enum ControlAppearance { Primary, Secondary }
  public enum MessageBoxResult { None, Primary, Secondary }
  public enum ContentDialogResult { None, Primary, Secondary }
  public enum ContentDialogButton { Primary, Secondary, Close }
  public class FluentWindow : Window {}
  public class NavigationView : ContentControl { public System.Collections.IList MenuItems {get;} = new System.Collections.ObjectModel.ObservableCollection<object>(); public bool Navigate(Type t) => true; }
  public class NavigationViewItem : ContentControl { public Type? TargetPageType {get;set;} }
  public class NavigationViewContentPresenter : Frame {}
  public class MessageBox : Window { public string PrimaryButtonText {get;set;}=""; public string CloseButtonText {get;set;}=""; public Task<MessageBoxResult> ShowDialogAsync() => Task.FromResult(MessageBoxResult.None); }
  public class ContentDialog : ContentControl { public ContentDialog(ContentPresenter host){} public string Title {get;set;}=""; public string PrimaryButtonText {get;set;}=""; public string CloseButtonText {get;set;}=""; public ContentDialogButton DefaultButton {get;set;} public bool IsPrimaryButtonEnabled {get;set;} public Task<ContentDialogResult> ShowAsync() => Task.FromResult(ContentDialogResult.None); }
  public class Button : System.Windows.Controls.Button { public ControlAppearance Appearance {get;set;} }
  public class TextBox : System.Windows.Controls.TextBox { public string PlaceholderText {get;set;}=""; }
  public class TextBlock : System.Windows.Controls.TextBlock {}
  public class CardControl : ContentControl { public object? Header {get;set;} }
  public class CardExpander : Expander {}
  public class ToggleSwitch : System.Windows.Controls.Primitives.ToggleButton {}
  public class ProgressRing : Control { public bool IsIndeterminate {get;set;} }
  public class SymbolIcon : Control { public SymbolRegular Symbol {get;set;} }
}
