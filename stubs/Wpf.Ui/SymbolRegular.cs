// Замена (stand-in) библиотеки WPF-UI: имена значков, которые использует приложение
namespace Wpf.Ui.Controls
{
    /// <summary>
    /// This lists only the names the application uses; the WPF-UI SymbolRegular has far more, one
    /// for each icon of its bundled Fluent System Icons font.
    /// </summary>
    public enum SymbolRegular
    {
        Empty,
        AppGeneric20, ArrowCircleDown24, Bot20, Box24, Bug24, Calculator20, Camera20, Chat20, Checkmark24, CheckmarkCircle24,
        Clock24, ClockAlarm20, CloudArrowUp24, Comment20, Copy24, Cube20, Cut20, DataUsage24, Delete24, DesktopPulse20,
        DeveloperBoard20, DismissCircle24, Document20, Document24, DocumentText20, ErrorCircle24, Folder24, Gamepad24, Games20, Glasses20,
        Globe20, Globe24, GroupList24, HourglassHalf24, Image20, Image24, Key20, Lightbulb20, Mail20, MailSettings24,
        Map20, Mic20, MovieClapper20, MoviesAndTv20, MusicNote220, News20, Note20, PaintBrush20, People20, PeopleShield24,
        PersonVoice20, Phone20, Power24, QuestionCircle20, Record20, Search20, Search24, Server24, ShareScreenPerson24, Shield24,
        SlideLink24, Storage24, StoreMicrosoft20, TaskListLtr20, Video20, VideoClip20, WeatherCloudy20, WifiOff24, WindowArrowUp24, WindowConsole20
    }

    /// <summary>
    /// This maps names to Segoe icon-font code points rather than to WPF-UI's own icon font, so
    /// several names share one glyph, and any name not listed, Empty included, gives an empty
    /// string.
    /// </summary>
    internal static class SymbolGlyphs
    {
        // Ближайшие по смыслу знаки шрифтов Segoe Fluent Icons / Segoe MDL2 Assets (у них общие коды)
        public static string ToGlyph(this SymbolRegular symbol) => symbol switch
        {
            SymbolRegular.AppGeneric20 => "\uE71D",
            SymbolRegular.ArrowCircleDown24 => "\uE896",
            SymbolRegular.Bot20 => "\uE99A",
            SymbolRegular.Box24 or SymbolRegular.Cube20 => "\uE7B8",
            SymbolRegular.Bug24 => "\uEBE8",
            SymbolRegular.Calculator20 => "\uE8EF",
            SymbolRegular.Camera20 => "\uE722",
            SymbolRegular.Chat20 => "\uE8BD",
            SymbolRegular.Checkmark24 => "\uE73E",
            SymbolRegular.CheckmarkCircle24 => "\uE930",
            SymbolRegular.Clock24 or SymbolRegular.ClockAlarm20 => "\uE917",
            SymbolRegular.CloudArrowUp24 or SymbolRegular.WeatherCloudy20 => "\uE753",
            SymbolRegular.Comment20 => "\uE90A",
            SymbolRegular.Copy24 => "\uE8C8",
            SymbolRegular.Cut20 => "\uE8C6",
            SymbolRegular.DataUsage24 or SymbolRegular.DesktopPulse20 => "\uE9D9",
            SymbolRegular.Delete24 => "\uE74D",
            SymbolRegular.DeveloperBoard20 or SymbolRegular.Storage24 or SymbolRegular.Server24 => "\uEDA2",
            SymbolRegular.DismissCircle24 => "\uEB90",
            SymbolRegular.Document20 or SymbolRegular.Document24 or SymbolRegular.DocumentText20 or SymbolRegular.News20 => "\uE8A5",
            SymbolRegular.ErrorCircle24 => "\uE783",
            SymbolRegular.Folder24 => "\uE8B7",
            SymbolRegular.Gamepad24 or SymbolRegular.Games20 => "\uE7FC",
            SymbolRegular.Glasses20 => "\uE7B3",
            SymbolRegular.Globe20 or SymbolRegular.Globe24 => "\uE774",
            SymbolRegular.GroupList24 or SymbolRegular.TaskListLtr20 => "\uE8FD",
            SymbolRegular.HourglassHalf24 => "\uE916",
            SymbolRegular.Image20 or SymbolRegular.Image24 => "\uE91B",
            SymbolRegular.Key20 => "\uE8D7",
            SymbolRegular.Lightbulb20 => "\uEA80",
            SymbolRegular.Mail20 or SymbolRegular.MailSettings24 => "\uE715",
            SymbolRegular.Map20 => "\uE707",
            SymbolRegular.Mic20 or SymbolRegular.PersonVoice20 => "\uE720",
            SymbolRegular.MovieClapper20 or SymbolRegular.MoviesAndTv20 or SymbolRegular.Video20 or SymbolRegular.VideoClip20 => "\uE714",
            SymbolRegular.MusicNote220 => "\uE8D6",
            SymbolRegular.Note20 => "\uE70B",
            SymbolRegular.PaintBrush20 => "\uE790",
            SymbolRegular.People20 => "\uE716",
            SymbolRegular.PeopleShield24 or SymbolRegular.Shield24 => "\uEA18",
            SymbolRegular.Phone20 => "\uE717",
            SymbolRegular.Power24 => "\uE7E8",
            SymbolRegular.QuestionCircle20 => "\uE897",
            SymbolRegular.Record20 => "\uE7C8",
            SymbolRegular.Search20 or SymbolRegular.Search24 => "\uE721",
            SymbolRegular.ShareScreenPerson24 => "\uE72D",
            SymbolRegular.SlideLink24 => "\uE71B",
            SymbolRegular.StoreMicrosoft20 => "\uE719",
            SymbolRegular.WifiOff24 => "\uE701",
            SymbolRegular.WindowArrowUp24 => "\uE8A7",
            SymbolRegular.WindowConsole20 => "\uE756",
            _ => string.Empty
        };
    }
}
