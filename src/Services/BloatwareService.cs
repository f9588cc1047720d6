/*
 * Scans the machine's AppX packages and a desktop Edge install through PowerShell, and removes the
 * ones the user picks. GetInstalledBloatwareAppsAsync runs two PowerShell queries: one lists
 * installed non-framework packages with their folders, the other lists provisioned display names.
 * It matches the installed packages against the static KnownCatalog, adds leftover packages as
 * generic entries, loads an icon for each from its install folder, and returns the list sorted.
 * UninstallAppsAsync processes the chosen items one at a time. For each it builds a PowerShell
 * script that prints MZ_LOG, MZ_STATUS and MZ_ERR tagged lines, and
 * ExecutePowerShellWithLiveProgressAsync turns those lines into progress reports and a final
 * verdict. Edge takes its own longer script path, and removed items are flagged on the WPF
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using IxtaTia.Models;
using Wpf.Ui.Controls;

namespace IxtaTia.Services
{
    /// <summary>
    /// Holds no instance state; every helper is static. Both public operations wrap their work in
    /// Task.Run, so the blocking waits on PowerShell and the file enumeration happen on the thread
    /// pool. Returned items and progress reports are built on those worker threads.
    /// </summary>
    public class BloatwareService : IBloatwareService
    {
        /// <summary>
        /// Template entries for known packages. The scan copies each field into a new object and
        /// never mutates these, so selection and uninstall flags set later do not leak back into
        /// the catalog. Each PackageNamePattern is matched as a case-insensitive substring of
        /// installed package names, so a short pattern such as Teams matches any name that contains
        /// it. Only the store entry sets IsProtected. Categories drive both preselection and sort
        /// order in the scan.
        /// </summary>
        private static readonly List<BloatwareAppInfo> KnownCatalog = new()
        {
            // 1. BLOATWARE - Legacy, Telemetry, and Background Integrations
            new BloatwareAppInfo
            {
                // Id values are copied into scan results. UninstallAppsAsync treats the Id
                // MicrosoftEdge as the desktop browser marker, so a catalog entry must not use
                // that Id or it would be sent down the Edge removal script instead of AppX
                // removal.
                Id = "Cortana",
                Name = "Cortana",
                PackageNamePattern = "549981C3F5F10",
                Description = "Голосовой ассистент Cortana. Устарел, собирает фоновую аналитику и речь.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.PersonVoice20,
                EstimatedSizeMb = 45.0
            },
            new BloatwareAppInfo
            {
                Id = "BingNews",
                Name = "Новости MSN (Bing News)",
                PackageNamePattern = "BingNews",
                Description = "Новостной агрегатор Microsoft с фоновым сбором трафика и виджетами.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.News20,
                EstimatedSizeMb = 35.0
            },
            new BloatwareAppInfo
            {
                Id = "BingWeather",
                Name = "Погода MSN (Bing Weather)",
                PackageNamePattern = "BingWeather",
                Description = "Погодный сервис MSN. Постоянно обновляет прогноз в фоне и на панели задач.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.WeatherCloudy20,
                EstimatedSizeMb = 25.0
            },
            new BloatwareAppInfo
            {
                Id = "BingSearch",
                Name = "Поиск Bing (меню Пуск)",
                PackageNamePattern = "BingSearch",
                Description = "Фоновый компонент веб-поиска Bing, встроенный в строку поиска меню Пуск.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Search20,
                EstimatedSizeMb = 40.0
            },
            new BloatwareAppInfo
            {
                Id = "FeedbackHub",
                Name = "Центр отзывов (Feedback Hub)",
                PackageNamePattern = "WindowsFeedbackHub",
                Description = "Служба опросов и сбора отзывов Microsoft с телеметрией диагностики.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Comment20,
                EstimatedSizeMb = 30.0
            },
            new BloatwareAppInfo
            {
                Id = "GetHelp",
                Name = "Справка и поддержка (Get Help)",
                PackageNamePattern = "GetHelp",
                Description = "Встроенный онлайн-помощник технической поддержки Windows.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.QuestionCircle20,
                EstimatedSizeMb = 20.0
            },
            new BloatwareAppInfo
            {
                Id = "GetStarted",
                Name = "Советы Windows (Tips / Get Started)",
                PackageNamePattern = "Getstarted",
                Description = "Всплывающие подсказки по интерфейсу и реклама новых сервисов Windows.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Lightbulb20,
                EstimatedSizeMb = 20.0
            },
            new BloatwareAppInfo
            {
                Id = "MixedReality",
                Name = "Портал смешанной реальности",
                PackageNamePattern = "MixedReality.Portal",
                Description = "Портал виртуальной/смешанной реальности (WMR). Бесполезен без VR-шлема.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Glasses20,
                EstimatedSizeMb = 80.0
            },
            new BloatwareAppInfo
            {
                Id = "YourPhone",
                Name = "Связь с телефоном (Phone Link)",
                PackageNamePattern = "YourPhone",
                Description = "Фоновая синхронизация со смартфонами на Android/iOS, нагружает память.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Phone20,
                EstimatedSizeMb = 65.0
            },
            new BloatwareAppInfo
            {
                Id = "Clipchamp",
                Name = "Clipchamp Видеоредактор",
                PackageNamePattern = "Clipchamp",
                Description = "Предустановленный браузерный видеоредактор с платной подпиской.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Video20,
                EstimatedSizeMb = 75.0
            },
            new BloatwareAppInfo
            {
                Id = "Solitaire",
                Name = "Пасьянсы (Solitaire Collection)",
                PackageNamePattern = "MicrosoftSolitaireCollection",
                Description = "Карточные игры с видеорекламой и навязчивыми премиум-предложениями.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Games20,
                EstimatedSizeMb = 120.0
            },
            new BloatwareAppInfo
            {
                Id = "People",
                Name = "Люди (Microsoft People)",
                PackageNamePattern = "Microsoft.People",
                Description = "Устаревшая адресная книга Windows, интегрированная со службами почты.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.People20,
                EstimatedSizeMb = 15.0
            },
            new BloatwareAppInfo
            {
                Id = "PowerAutomate",
                Name = "Power Automate Desktop",
                PackageNamePattern = "PowerAutomateDesktop",
                Description = "Тяжеловесная платформа автоматизации сценариев для корпоративных сетей.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Bot20,
                EstimatedSizeMb = 150.0
            },
            new BloatwareAppInfo
            {
                Id = "QuickAssist",
                Name = "Быстрая помощь (Quick Assist)",
                PackageNamePattern = "QuickAssist",
                Description = "Инструмент удаленного доступа к рабочему столу от службы поддержки Microsoft.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.DesktopPulse20,
                EstimatedSizeMb = 35.0
            },
            new BloatwareAppInfo
            {
                Id = "Outlook",
                Name = "Новый Outlook (Почта)",
                PackageNamePattern = "OutlookForWindows",
                Description = "Предустановленный веб-клиент почты Outlook с рекламой подписки.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Mail20,
                EstimatedSizeMb = 80.0
            },
            new BloatwareAppInfo
            {
                Id = "Teams",
                Name = "Microsoft Teams (Чат)",
                PackageNamePattern = "Teams",
                Description = "Предустановленный корпоративный мессенджер Microsoft Teams.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Chat20,
                EstimatedSizeMb = 95.0
            },
            new BloatwareAppInfo
            {
                Id = "OfficeHub",
                Name = "Microsoft 365 (Office Hub)",
                PackageNamePattern = "MicrosoftOfficeHub",
                Description = "Промо-приложение с рекламой покупки облачной подписки Microsoft 365.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Document20,
                EstimatedSizeMb = 65.0
            },
            new BloatwareAppInfo
            {
                Id = "EdgeGameAssist",
                Name = "Edge Game Assist",
                PackageNamePattern = "Edge.GameAssist",
                Description = "Встроенный игровой оверлей подсказок браузера Microsoft Edge.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Games20,
                EstimatedSizeMb = 50.0
            },
            new BloatwareAppInfo
            {
                Id = "Spotify",
                Name = "Spotify Music",
                PackageNamePattern = "SpotifyMusic",
                Description = "Предустановленный рекламный клиент музыкального стримингового сервиса.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.MusicNote220,
                EstimatedSizeMb = 90.0
            },
            new BloatwareAppInfo
            {
                Id = "Disney",
                Name = "Disney+",
                PackageNamePattern = "Disney",
                Description = "Спонсорский ярлык и клиент онлайн-кинотеатра Disney+.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.MoviesAndTv20,
                EstimatedSizeMb = 60.0
            },
            new BloatwareAppInfo
            {
                Id = "CandyCrush",
                Name = "Candy Crush Saga",
                PackageNamePattern = "CandyCrushSaga",
                Description = "Спонсорская предустановленная игра King Games.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Games20,
                EstimatedSizeMb = 110.0
            },
            new BloatwareAppInfo
            {
                Id = "CandyCrushSoda",
                Name = "Candy Crush Soda Saga",
                PackageNamePattern = "CandyCrushSoda",
                Description = "Спонсорская предустановленная игра King Games.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.Games20,
                EstimatedSizeMb = 110.0
            },
            new BloatwareAppInfo
            {
                Id = "TikTok",
                Name = "TikTok",
                PackageNamePattern = "TikTok",
                Description = "Предустановленный клиент видеосервиса TikTok.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.VideoClip20,
                EstimatedSizeMb = 70.0
            },
            new BloatwareAppInfo
            {
                Id = "Netflix",
                Name = "Netflix",
                PackageNamePattern = "Netflix",
                Description = "Предустановленный клиент стриминга фильмов и сериалов Netflix.",
                Category = BloatwareCategory.Bloatware,
                IconSymbol = SymbolRegular.MovieClapper20,
                EstimatedSizeMb = 80.0
            },

            // 2. XBOX APPS
            new BloatwareAppInfo
            {
                Id = "XboxApp",
                Name = "Приложение Xbox (PC Game Pass)",
                PackageNamePattern = "GamingApp",
                Description = "Главный клиент экосистемы Xbox для ПК и каталога Game Pass.",
                Category = BloatwareCategory.Xbox,
                IconSymbol = SymbolRegular.Games20,
                EstimatedSizeMb = 180.0
            },
            new BloatwareAppInfo
            {
                Id = "XboxGameBar",
                Name = "Xbox Game Bar",
                PackageNamePattern = "XboxGamingOverlay",
                Description = "Игровой оверлей Windows (Win+G) с виджетами записи экрана и аудио.",
                Category = BloatwareCategory.Xbox,
                IconSymbol = SymbolRegular.Record20,
                EstimatedSizeMb = 95.0
            },
            new BloatwareAppInfo
            {
                Id = "XboxCompanion",
                Name = "Xbox Console Companion",
                PackageNamePattern = "Microsoft.XboxApp",
                Description = "Устаревший компаньон консоли Xbox One с фоновой телеметрией.",
                Category = BloatwareCategory.Xbox,
                IconSymbol = SymbolRegular.Games20,
                EstimatedSizeMb = 60.0
            },
            new BloatwareAppInfo
            {
                Id = "XboxIdentity",
                Name = "Xbox Identity Provider",
                PackageNamePattern = "XboxIdentityProvider",
                Description = "Фоновая служба авторизации учетных записей Microsoft Xbox Live.",
                Category = BloatwareCategory.Xbox,
                IconSymbol = SymbolRegular.Key20,
                EstimatedSizeMb = 15.0
            },
            new BloatwareAppInfo
            {
                Id = "XboxSpeechToText",
                Name = "Xbox Game Bar Speech to Text",
                PackageNamePattern = "XboxSpeechToTextOverlay",
                Description = "Модуль преобразования голоса в текст для чатов Xbox Game Bar.",
                Category = BloatwareCategory.Xbox,
                IconSymbol = SymbolRegular.Mic20,
                EstimatedSizeMb = 25.0
            },
            new BloatwareAppInfo
            {
                Id = "XboxTCUI",
                Name = "Xbox Live In-Game UI",
                PackageNamePattern = "Xbox.TCUI",
                Description = "Внутриигровые системные диалоговые окна сети Xbox Live.",
                Category = BloatwareCategory.Xbox,
                IconSymbol = SymbolRegular.WindowConsole20,
                EstimatedSizeMb = 30.0
            },

            // 3. STANDARD UWP APPS
            new BloatwareAppInfo
            {
                Id = "WindowsAlarms",
                Name = "Часы и будильники",
                PackageNamePattern = "WindowsAlarms",
                Description = "Стандартный системный будильник, секундомер и таймер фокуса.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.ClockAlarm20,
                EstimatedSizeMb = 25.0
            },
            new BloatwareAppInfo
            {
                Id = "WindowsCamera",
                Name = "Камера Windows",
                PackageNamePattern = "WindowsCamera",
                Description = "Стандартное UWP приложение для захвата изображения с веб-камеры.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.Camera20,
                EstimatedSizeMb = 35.0
            },
            new BloatwareAppInfo
            {
                Id = "WindowsMaps",
                Name = "Карты Windows",
                PackageNamePattern = "WindowsMaps",
                Description = "Автономная картография Bing Карты со скачиванием регионов.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.Map20,
                EstimatedSizeMb = 55.0
            },
            new BloatwareAppInfo
            {
                Id = "SoundRecorder",
                Name = "Запись голоса (Диктофон)",
                PackageNamePattern = "WindowsSoundRecorder",
                Description = "Базовое приложение для аудиозаписи с микрофона.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.Mic20,
                EstimatedSizeMb = 15.0
            },
            new BloatwareAppInfo
            {
                Id = "ZuneMusic",
                Name = "Медиаплеер (Groove Music)",
                PackageNamePattern = "ZuneMusic",
                Description = "Встроенный UWP аудиоплеер Windows Media Player.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.MusicNote220,
                EstimatedSizeMb = 50.0
            },
            new BloatwareAppInfo
            {
                Id = "ZuneVideo",
                Name = "Кино и ТВ (Movies & TV)",
                PackageNamePattern = "ZuneVideo",
                Description = "Стандартный UWP видеоплеер для воспроизведения видеороликов.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.MoviesAndTv20,
                EstimatedSizeMb = 45.0
            },
            new BloatwareAppInfo
            {
                Id = "StickyNotes",
                Name = "Записки (Sticky Notes)",
                PackageNamePattern = "MicrosoftStickyNotes",
                Description = "Заметки-стикеры на рабочем столе с облачной синхронизацией.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.Note20,
                EstimatedSizeMb = 35.0
            },
            new BloatwareAppInfo
            {
                Id = "Paint3D",
                Name = "Paint 3D",
                PackageNamePattern = "Paint3D",
                Description = "Устаревший трехмерный графический редактор от Microsoft.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.PaintBrush20,
                EstimatedSizeMb = 85.0
            },
            new BloatwareAppInfo
            {
                Id = "Paint",
                Name = "Paint (Классический)",
                PackageNamePattern = "Microsoft.Paint",
                Description = "Обновленный графический редактор Paint.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.PaintBrush20,
                EstimatedSizeMb = 40.0
            },
            new BloatwareAppInfo
            {
                Id = "Photos",
                Name = "Фотографии Windows",
                PackageNamePattern = "Windows.Photos",
                Description = "Встроенное приложение для просмотра изображений и базового монтажа.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.Image20,
                EstimatedSizeMb = 70.0
            },
            new BloatwareAppInfo
            {
                Id = "DevHome",
                Name = "Windows Dev Home",
                PackageNamePattern = "Windows.DevHome",
                Description = "Панель мониторинга для разработчиков Windows с виджетами.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.DeveloperBoard20,
                EstimatedSizeMb = 90.0
            },
            new BloatwareAppInfo
            {
                Id = "3DViewer",
                Name = "3D Просмотрщик (3D Viewer)",
                PackageNamePattern = "Microsoft3DViewer",
                Description = "Просмотр 3D-моделей в форматах glTF, OBJ, FBX.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.Cube20,
                EstimatedSizeMb = 50.0
            },
            new BloatwareAppInfo
            {
                Id = "Skype",
                Name = "Skype",
                PackageNamePattern = "SkypeApp",
                Description = "Клиент видеосвязи и текстового чата Skype.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.Chat20,
                EstimatedSizeMb = 80.0
            },
            new BloatwareAppInfo
            {
                Id = "Todos",
                Name = "Microsoft To Do",
                PackageNamePattern = "Todos",
                Description = "Менеджер ежедневных списков задач и напоминаний.",
                Category = BloatwareCategory.Standard,
                IconSymbol = SymbolRegular.TaskListLtr20,
                EstimatedSizeMb = 30.0
            },

            // 4. CRITICAL / CORE / SYSTEM APPS (WARNING)
            new BloatwareAppInfo
            {
                Id = "WindowsStore",
                Name = "Microsoft Store",
                PackageNamePattern = "WindowsStore",
                Description = "Системный магазин приложений. ВНИМАНИЕ: удаление может нарушить установку обновлений компонентов Windows!",
                Category = BloatwareCategory.System,
                IconSymbol = SymbolRegular.StoreMicrosoft20,
                EstimatedSizeMb = 110.0,
                IsProtected = true
            },
            new BloatwareAppInfo
            {
                Id = "Calculator",
                Name = "Калькулятор",
                PackageNamePattern = "WindowsCalculator",
                Description = "Стандартный калькулятор Windows с поддержкой инженерного режима.",
                Category = BloatwareCategory.System,
                IconSymbol = SymbolRegular.Calculator20,
                EstimatedSizeMb = 25.0
            },
            new BloatwareAppInfo
            {
                Id = "Notepad",
                Name = "Блокнот Windows",
                PackageNamePattern = "WindowsNotepad",
                Description = "Обновленный текстовый редактор Блокнот с вкладками.",
                Category = BloatwareCategory.System,
                IconSymbol = SymbolRegular.DocumentText20,
                EstimatedSizeMb = 15.0
            },
            new BloatwareAppInfo
            {
                Id = "SnippingTool",
                Name = "Ножницы (Snipping Tool)",
                PackageNamePattern = "ScreenSketch",
                Description = "Системный инструмент создания снимков и записи экрана (Win+Shift+S).",
                Category = BloatwareCategory.System,
                IconSymbol = SymbolRegular.Cut20,
                EstimatedSizeMb = 25.0
            },
            new BloatwareAppInfo
            {
                Id = "WindowsTerminal",
                Name = "Windows Terminal",
                PackageNamePattern = "WindowsTerminal",
                Description = "Современный терминал Windows для работы с командной строкой и PowerShell.",
                Category = BloatwareCategory.System,
                IconSymbol = SymbolRegular.WindowConsole20,
                EstimatedSizeMb = 50.0
            }
        };

        /// <summary>
        /// Gathers data first and matches it afterwards. The two PowerShell queries fill
        /// installedMap, locationMap and provisionedSet. Pass 1 resolves catalog entries, pass 2
        /// adds unmatched packages, and pass 3 adds desktop Edge. Each query failure is logged and
        /// leaves its collection empty, so the method still returns a list: with both queries
        /// failed it holds at most the Edge entry.
        /// </summary>
        public async Task<List<BloatwareAppInfo>> GetInstalledBloatwareAppsAsync()
        {
            return await Task.Run(async () =>
            {
                // Keyed by package Name, valued by PackageFullName, and compared
                // case-insensitively. When the same Name appears more than once in the output, the
                // later full name overwrites the earlier one, so one row per Name survives.
                var installedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Only names that reported a non-empty InstallLocation get an entry here, so later
                // TryGetValue lookups can miss. A miss leaves loc null, which LoadUwpIcon turns
                // into no icon and the result turns into an empty InstallLocation.
                var locationMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Display names of packages provisioned in the Windows image. They are used only
                // for the IsProvisioned flag on catalog hits, through substring tests rather than
                // exact lookups.
                var provisionedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Получаем данные об установленных модулях и локации на диске (раздельно для отладки)
                try
                {
                    // ConvertTo-Json emits an array for several packages, a bare object for
                    // exactly one, and nothing for none, which is why both JSON shapes are handled
                    // below. A timeout or a PowerShell start failure throws inside
                    // RunPowerShellCommandAsync and lands in the catch, leaving the maps empty.
                    var output = await RunPowerShellCommandAsync("Get-AppxPackage -AllUsers -ErrorAction SilentlyContinue | Where-Object IsFramework -ne $true | Select-Object Name, PackageFullName, InstallLocation | ConvertTo-Json -Compress");
                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        // A parse failure on malformed or truncated output throws into the catch
                        // below. The document is disposed when this block ends, so no JsonElement
                        // may be kept past it.
                        using var doc = JsonDocument.Parse(output);
                        if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in doc.RootElement.EnumerateArray())
                            {
                                // GetProperty throws if the key is absent. Such a throw ends the
                                // whole loop through the outer catch, but any entries already
                                // stored stay in the maps. A JSON null value returns null from
                                // GetString and is filtered by the check below.
                                string name = item.GetProperty("Name").GetString();
                                string fullName = item.GetProperty("PackageFullName").GetString();
                                // InstallLocation is optional. A missing property or a null value
                                // both give null here, and the package is still recorded without a
                                // folder.
                                string location = item.TryGetProperty("InstallLocation", out var locEl) ? locEl.GetString() : null;
                                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(fullName))
                                {
                                    // The indexer overwrites rather than throws on a repeated
                                    // name. That is what lets duplicate rows from the all-users
                                    // listing collapse to one entry.
                                    installedMap[name] = fullName;
                                    if (!string.IsNullOrEmpty(location))
                                    {
                                        locationMap[name] = location;
                                    }
                                }
                            }
                        }
                        else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            // This is the single-package case, when the query returned one object
                            // instead of an array. The fields are applied the same way as in the
                            // array branch.
                            string name = doc.RootElement.GetProperty("Name").GetString();
                            string fullName = doc.RootElement.GetProperty("PackageFullName").GetString();
                            string location = doc.RootElement.TryGetProperty("InstallLocation", out var locEl) ? locEl.GetString() : null;
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(fullName))
                            {
                                installedMap[name] = fullName;
                                if (!string.IsNullOrEmpty(location))
                                {
                                    locationMap[name] = location;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The scan continues after this error. Catalog and generic passes then see
                    // whatever was stored before the failure, which may be nothing.
                    LogService.LogError("[BloatwareScan Installed Error]", ex);
                }

                // Получаем список Provisioned-пакетов образа
                try
                {
                    // Only DisplayName is selected. The output has the same array, single-object
                    // or empty shapes as the installed query, and its failures are isolated by
                    // their own try.
                    var output = await RunPowerShellCommandAsync("Get-AppxProvisionedPackage -Online | Select-Object DisplayName | ConvertTo-Json -Compress");
                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        using var doc = JsonDocument.Parse(output);
                        if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in doc.RootElement.EnumerateArray())
                            {
                                // TryGetProperty skips rows without a DisplayName instead of
                                // throwing, so one odd row does not end the loop.
                                if (item.TryGetProperty("DisplayName", out var displayNameEl))
                                {
                                    string name = displayNameEl.GetString();
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        provisionedSet.Add(name);
                                    }
                                }
                            }
                        }
                        else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            // This is the single provisioned package case, handled the same way as
                            // one array element.
                            if (doc.RootElement.TryGetProperty("DisplayName", out var displayNameEl))
                            {
                                string name = displayNameEl.GetString();
                                if (!string.IsNullOrEmpty(name))
                                {
                                    provisionedSet.Add(name);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only leaves every IsProvisioned flag false. The installed
                    // data gathered above is unaffected.
                    LogService.LogError("[BloatwareScan Provisioned Error]", ex);
                }

                // matchedPackageNames records the installed keys claimed by catalog entries, so
                // that pass 2 does not list the same package again as a generic entry.
                var results = new List<BloatwareAppInfo>();
                var matchedPackageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // 1. Обходим наш расширенный каталог
                foreach (var cat in KnownCatalog)
                {
                    // FirstOrDefault over a dictionary returns a default pair with a null Key when
                    // nothing matches. When several installed names contain the pattern,
                    // dictionary enumeration order decides which one is taken. For example, the
                    // pattern BingNews matches an installed name such as Microsoft.BingNews
                    // because the substring test is case-insensitive.
                    var found = installedMap.FirstOrDefault(t =>
                        t.Key.Equals(cat.PackageNamePattern, StringComparison.OrdinalIgnoreCase) ||
                        t.Key.IndexOf(cat.PackageNamePattern, StringComparison.OrdinalIgnoreCase) >= 0);

                    // A null or empty Key is the no-match signal from FirstOrDefault, so the
                    // catalog entry is skipped and does not appear in the results at all.
                    if (!string.IsNullOrEmpty(found.Key))
                    {
                        // loc stays null when the matched package reported no folder. Both the
                        // icon loader and the InstallLocation fallback below handle that null.
                        locationMap.TryGetValue(found.Key, out var loc);
                        // This is a fresh object so that UI edits and uninstall flags apply to the
                        // result, not to the shared static catalog entry. IsProvisioned tests the
                        // pattern against every provisioned display name, independently of which
                        // installed key was chosen.
                        var uninstallApp = new BloatwareAppInfo
                        {
                            Id = cat.Id,
                            Name = cat.Name,
                            PackageNamePattern = cat.PackageNamePattern,
                            Description = cat.Description,
                            Category = cat.Category,
                            IsProtected = cat.IsProtected,
                            IconSymbol = cat.IconSymbol,
                            EstimatedSizeMb = cat.EstimatedSizeMb,
                            IsInstalled = true,
                            PackageFullName = found.Value,
                            InstallLocation = loc ?? string.Empty,
                            Icon = LoadUwpIcon(loc),
                            IsProvisioned = provisionedSet.Any(p => p.IndexOf(cat.PackageNamePattern, StringComparison.OrdinalIgnoreCase) >= 0)
                        };
                        // Only the Bloatware category starts selected. Xbox, Standard and System
                        // entries, including the protected store entry, start unselected, so the
                        // user has to opt in to remove them.
                        if (uninstallApp.Category == BloatwareCategory.Bloatware)
                        {
                            uninstallApp.IsSelected = true;
                        }

                        results.Add(uninstallApp);
                        // This stores the actual installed key, not the pattern, because pass 2
                        // checks installed names by exact key.
                        matchedPackageNames.Add(found.Key);
                    }
                }

                // 2. Сканируем неизвестные сторонние UWP, игровые оверлеи и предустановленные приложения
                var ignoredPrefixes = new[] {
                    "Microsoft.VCLibs", "Microsoft.NET.Native", "Microsoft.UI.Xaml", "Microsoft.WindowsAppRuntime",
                    "Microsoft.DirectX", "Microsoft.Windows.Shell", "Microsoft.Windows.ContentDelivery", "Microsoft.Windows.CloudExperience",
                    "Microsoft.Windows.StartMenu", "Microsoft.Windows.Search", "Microsoft.AccountsControl", "Microsoft.BioEnrollment",
                    "Microsoft.LockApp", "Microsoft.ECApp", "Microsoft.CredDialog", "Microsoft.AsyncText", "Microsoft.Win32WebViewHost",
                    "Microsoft.Windows.Apprep", "Microsoft.Windows.AssignedAccess", "Microsoft.Windows.AugLoop", "Microsoft.Windows.CapturePicker",
                    "Microsoft.Windows.Narrator", "Microsoft.Windows.OOBE", "Microsoft.Windows.ParentalControls",
                    "Microsoft.Windows.PeopleExperienceHost", "Microsoft.Windows.PinningConfirmation", "Microsoft.Windows.PrintQueue",
                    "Microsoft.Windows.SecureAssessmentBrowser", "Microsoft.Windows.XGpuEjectDialog",
                    "MicrosoftWindows.", "Windows.", "Microsoft.AIFabric", "Microsoft.AAD", "Microsoft.SecHealthUI",
                    "Microsoft.DesktopAppInstaller", "Microsoft.StorePurchaseApp", "Microsoft.WidgetsPlatformRuntime",
                    "Microsoft.StartExperiencesApp", "Microsoft.ApplicationCompatibilityEnhancements", "Microsoft.LanguageExperiencePack"
                };

                // Pass 2 lists every remaining package unless it was claimed by a catalog entry,
                // starts with an ignored prefix, or ends in Extension or Extensions. Prefix tests
                // ignore case. Broad prefixes such as Windows. and MicrosoftWindows. hide whole
                // families of system packages at once.
                foreach (var kvp in installedMap)
                {
                    // Skips packages already shown as catalog entries, so each installed key
                    // appears at most once across passes 1 and 2.
                    if (matchedPackageNames.Contains(kvp.Key)) continue;
                    if (ignoredPrefixes.Any(pfx => kvp.Key.StartsWith(pfx, StringComparison.OrdinalIgnoreCase))) continue;

                    // Скрываем пакеты-расширения (имена, оканчивающиеся на Extension / Extensions)
                    if (kvp.Key.EndsWith("Extension", StringComparison.OrdinalIgnoreCase) ||
                        kvp.Key.EndsWith("Extensions", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The same optional-folder lookup is used as in pass 1. A package without a
                    // folder gets an empty InstallLocation and a null Icon.
                    locationMap.TryGetValue(kvp.Key, out var loc);
                    // Generic entries use the raw package name as both Id and pattern, a fixed 40
                    // MB size estimate, the Standard category and no preselection. IsProvisioned
                    // is left at its default here because provisioned names are only checked for
                    // catalog hits.
                    results.Add(new BloatwareAppInfo
                    {
                        Id = kvp.Key,
                        Name = FormatFriendlyPackageName(kvp.Key),
                        PackageNamePattern = kvp.Key,
                        PackageFullName = kvp.Value,
                        InstallLocation = loc ?? string.Empty,
                        Icon = LoadUwpIcon(loc),
                        Description = string.Empty,
                        Category = BloatwareCategory.Standard,
                        IconSymbol = SymbolRegular.AppGeneric20,
                        EstimatedSizeMb = 40.0,
                        IsInstalled = true,
                        IsSelected = false
                    });
                }

                // 3. Проверяем классическое приложение Microsoft Edge в реестре и на диске
                var edgeInfo = GetEdgeInstallationInfo();
                // Desktop Edge is detected from disk and registry rather than from the AppX lists,
                // so it can appear even when both PowerShell queries failed.
                if (edgeInfo.IsInstalled)
                {
                    // The Id MicrosoftEdge is what routes this item to
                    // UninstallMicrosoftEdgeAsync. PackageFullName is filled so the item also
                    // passes the uninstall filter. It is in the Bloatware category but is
                    // explicitly left unselected, unlike catalog Bloatware hits.
                    results.Add(new BloatwareAppInfo
                    {
                        Id = "MicrosoftEdge",
                        Name = "Microsoft Edge",
                        PackageNamePattern = "Microsoft.MicrosoftEdge",
                        PackageFullName = "Microsoft.MicrosoftEdge",
                        Description = "Встроенный веб-браузер Microsoft с фоновыми службами автообновления и сбора аналитики.",
                        Category = BloatwareCategory.Bloatware,
                        IconSymbol = SymbolRegular.Globe20,
                        EstimatedSizeMb = 350.0,
                        IsInstalled = true,
                        IsSelected = false,
                        InstallLocation = edgeInfo.InstallFolder,
                        Icon = !string.IsNullOrEmpty(edgeInfo.ExePath) ? IconHelper.GetFileIcon(edgeInfo.ExePath) : null
                    });
                }

                // Sorting uses the enum's underlying order for Category, then the default string
                // comparer for Name. The default string comparer is culture-sensitive, which
                // matters for the Cyrillic display names.
                return results.OrderBy(x => x.Category).ThenBy(x => x.Name).ToList();
            });
        }

        // --- Поиск и загрузка иконки пакета из папки установки ---
        private static System.Windows.Media.ImageSource? LoadUwpIcon(string? installLocation)
        {
            // An empty path or a missing folder returns null without logging. This is the normal
            // case for packages whose InstallLocation was not reported.
            if (string.IsNullOrWhiteSpace(installLocation) || !Directory.Exists(installLocation))
                return null;

            // The outer catch turns any unexpected failure, including a bitmap decode error on the
            // chosen PNG, into a logged null. In that case the ICO and EXE fallbacks further down
            // are not tried.
            try
            {
                var candidates = new List<string>();
                
                // Сценарий 1: Ищем рекурсивно по всей папке
                try
                {
                    // AddRange drains the lazy enumeration immediately. An access error in any
                    // subfolder therefore throws here, and the narrower searches in the catch run
                    // instead of the full recursive one.
                    candidates.AddRange(Directory.EnumerateFiles(installLocation, "*.png", SearchOption.AllDirectories));
                }
                catch
                {
                    // Сценарий 2: Поиск в типовых каталогах ресурсов
                    var assetsPath = Path.Combine(installLocation, "Assets");
                    // The Assets and Images folders are each searched recursively, and each search
                    // has its own try. One denied folder does not stop the other or the root-level
                    // search.
                    if (Directory.Exists(assetsPath))
                    {
                        try { candidates.AddRange(Directory.EnumerateFiles(assetsPath, "*.png", SearchOption.AllDirectories)); } catch (Exception ex) { LogService.LogError(ex); }
                    }

                    // Same fallback for an Images folder under the package root, logged and
                    // skipped on failure.
                    var imagesPath = Path.Combine(installLocation, "Images");
                    if (Directory.Exists(imagesPath))
                    {
                        try { candidates.AddRange(Directory.EnumerateFiles(imagesPath, "*.png", SearchOption.AllDirectories)); } catch (Exception ex) { LogService.LogError(ex); }
                    }

                    // Сценарий 3: Поиск напрямую в корневом каталоге приложения
                    try { candidates.AddRange(Directory.EnumerateFiles(installLocation, "*.png", SearchOption.TopDirectoryOnly)); } catch (Exception ex) { LogService.LogError(ex); }
                }

                // An empty candidate list skips scoring and goes straight to the ICO and EXE
                // fallbacks.
                if (candidates.Count > 0)
                {
                    // Starting bestScore at -1 means the first file that is not excluded wins even
                    // with a score of 0. Because the comparison below is strict, later files with
                    // an equal score never replace an earlier one.
                    string bestMatch = null;
                    int bestScore = -1;

                    foreach (var file in candidates)
                    {
                        // The file name only is lowercased once, so the substring tests below are
                        // effectively case-insensitive and ignore the folder names.
                        var fName = Path.GetFileName(file).ToLowerInvariant();
                        
                        // Исключаем заведомо неподходящие служебные изображения
                        if (fName.Contains("contrast") || fName.Contains("splash") ||
                            fName.Contains("badge") || fName.Contains("wide"))
                            continue;

                        // The score is one keyword bonus plus one size bonus, each taken from the
                        // first matching branch of its chain. Square44x44Logo.targetsize-48.png
                        // scores 80 plus 22, giving 102; its logo bonus is not added because the
                        // square44x44 branch already matched. StoreLogo.scale-200.png scores 90
                        // plus 25, giving 115. A name holding both scale-100 and targetsize-48
                        // gets only 15, because scale tokens are checked first.
                        int score = 0;

                        // Приоритет ключевых слов
                        if (fName.Contains("applist")) score += 100;
                        else if (fName.Contains("storelogo")) score += 90;
                        else if (fName.Contains("square44x44")) score += 80;
                        else if (fName.Contains("square150x150")) score += 70;
                        else if (fName.Contains("logo")) score += 60;

                        // Бонус за масштаб изображения
                        if (fName.Contains("scale-200")) score += 25;
                        else if (fName.Contains("scale-150")) score += 20;
                        else if (fName.Contains("scale-100")) score += 15;
                        else if (fName.Contains("targetsize-48")) score += 22;
                        else if (fName.Contains("targetsize-44")) score += 21;
                        else if (fName.Contains("targetsize-32")) score += 18;

                        // The strict comparison keeps the earliest file in enumeration order among
                        // equal scores.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestMatch = file;
                        }
                    }

                    // The path is checked again before decoding, since the file could have been
                    // removed between enumeration and this point.
                    if (bestMatch != null && File.Exists(bestMatch))
                    {
                        // CacheOption OnLoad reads the whole file during EndInit, so the file is
                        // not held open afterwards. DecodePixelWidth decodes at 48 pixels wide
                        // while keeping the aspect ratio. Freeze is needed because the bitmap is
                        // created on a thread-pool thread and must be readable from the UI thread.
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(bestMatch, UriKind.Absolute);
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.DecodePixelWidth = 48;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        return bitmap;
                    }
                }

                // Сценарий 4: Если подходящего PNG нет - пробуем .ico файлы
                try
                {
                    // The first .ico found anywhere under the folder is used without any scoring,
                    // so enumeration order alone decides which one. It is decoded the same way as
                    // the PNG path.
                    var firstIco = Directory.EnumerateFiles(installLocation, "*.ico", SearchOption.AllDirectories).FirstOrDefault();
                    if (firstIco != null && File.Exists(firstIco))
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(firstIco, UriKind.Absolute);
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.DecodePixelWidth = 48;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        return bitmap;
                    }
                }
                catch (Exception ex) { LogService.LogError(ex); }

                // Сценарий 5: Fallback на иконку из исполняемого .exe файла в корне пакета
                try
                {
                    // This is the last resort: the first .exe in the package root only, with its
                    // icon extracted by IconHelper. Subfolders are not searched here.
                    var firstExe = Directory.EnumerateFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();
                    if (firstExe != null && File.Exists(firstExe))
                    {
                        return IconHelper.GetFileIcon(firstExe);
                    }
                }
                catch (Exception ex) { LogService.LogError(ex); }
            }
            catch (Exception ex)
            {
                // Any failure from the outer block ends here and falls through to the null return,
                // so callers receive either an image or null and never an exception.
                LogService.LogError("[LoadUwpIcon Error]", ex);
            }

            // Reached when no PNG, ICO or EXE yielded an icon. The list item then shows its
            // IconSymbol instead.
            return null;
        }

        /// <summary>
        /// Tests a few fixed substrings in order, ignoring case, and returns the display name for
        /// the first hit. Any other package name is returned unchanged, so most generic entries
        /// show their raw package Name.
        /// </summary>
        private static string FormatFriendlyPackageName(string packageName)
        {
            if (packageName.Contains("ShareX", StringComparison.OrdinalIgnoreCase)) return "ShareX";
            if (packageName.Contains("Telegram", StringComparison.OrdinalIgnoreCase)) return "Telegram Desktop";
            if (packageName.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase)) return "WhatsApp";
            if (packageName.Contains("Discord", StringComparison.OrdinalIgnoreCase)) return "Discord";
            if (packageName.Contains("Realtek", StringComparison.OrdinalIgnoreCase)) return "Realtek Audio Control";
            if (packageName.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return "NVIDIA Control Panel";
            return packageName;
        }

        /// <summary>
        /// Routes one item through the batch path without a progress reporter. It returns false
        /// when removal failed and also when the filter in UninstallAppsAsync dropped the item, for
        /// example because it is not installed or lacks a full name, since SuccessCount then stays
        /// 0.
        /// </summary>
        public async Task<bool> UninstallSingleAppAsync(BloatwareAppInfo app, bool removeProvisioned)
        {
            var singleResult = await UninstallAppsAsync(new[] { app }, removeProvisioned);
            return singleResult.SuccessCount > 0;
        }

        /// <summary>
        /// Processes the filtered items strictly one after another on a worker thread. A failure or
        /// exception for one app is counted and logged, and the loop moves on, so the result always
        /// covers every filtered item. The only way out early is an exception thrown outside the
        /// per-app try, such as a progress reporter throwing.
        /// </summary>
        public async Task<BloatwareUninstallResult> UninstallAppsAsync(IEnumerable<BloatwareAppInfo> apps, bool removeProvisioned, IProgress<BloatwareProgressUpdate>? progress = null)
        {
            return await Task.Run(async () =>
            {
                var result = new BloatwareUninstallResult();
                // Keeps items marked installed that either have a PackageFullName or are the Edge
                // marker. TotalProcessed counts this filtered list, not the input, so SuccessCount
                // plus FailCount equals it when the loop completes.
                var appList = apps.Where(a => a.IsInstalled && (!string.IsNullOrEmpty(a.PackageFullName) || a.Id == "MicrosoftEdge")).ToList();
                result.TotalProcessed = appList.Count;

                // The index is 1-based and incremented before the Edge branch, so Edge also
                // reports its own position. For example, with three items the third reports
                // CurrentIndex 3 of TotalCount 3.
                int index = 0;
                foreach (var app in appList)
                {
                    index++;

                    // Edge does its own counting and logging into the shared result, then the loop
                    // skips the AppX script entirely.
                    if (app.Id == "MicrosoftEdge")
                    {
                        await UninstallMicrosoftEdgeAsync(app, result, progress, index, appList.Count);
                        continue;
                    }

                    // Канал логов
                    void ReportProgress(string msg, bool isError = false)
                    {
                        // This local function captures the current app and index. It is also
                        // invoked from the PowerShell output handler, so reports can arrive from a
                        // thread-pool thread rather than the caller's thread. How they reach the
                        // UI is up to the IProgress implementation passed in.
                        progress?.Report(new BloatwareProgressUpdate
                        {
                            CurrentIndex = index,
                            TotalCount = appList.Count,
                            CurrentAppName = app.Name,
                            StatusMessage = isError ? $"Ошибка: {app.Name}" : $"Удаление: {app.Name}...",
                            DetailLog = msg,
                            IsError = isError
                        });
                    }

                    // Two setup lines are sent before any script runs, so the UI shows which
                    // package is being handled even if the script fails to start.
                    ReportProgress($"Подготовка к удалению: {app.Name}...");
                    ReportProgress($"Пакет: {app.PackageFullName}");

                    try
                    {
                        // Single quotes are doubled because both values are embedded inside
                        // single-quoted PowerShell literals. For example, a'b becomes a''b in the
                        // script and is read back as a'b.
                        string fullName = app.PackageFullName.Replace("'", "''");
                        // A null pattern becomes empty here, which disables provisioned removal
                        // through the check below.
                        string pattern = (app.PackageNamePattern ?? string.Empty).Replace("'", "''");
                        // The provisioned step is emitted only when the caller asked for it and a
                        // pattern exists. The script line itself repeats the empty-pattern guard.
                        bool doProvRemoval = removeProvisioned && !string.IsNullOrEmpty(pattern);

                        // Собираем скрипт удаления с выводом прогресса
                        var sb = new StringBuilder();
                        // Switching console output to UTF-8 matches the StandardOutputEncoding set
                        // in ExecutePowerShellWithLiveProgressAsync. Without it, the Cyrillic log
                        // text in MZ_LOG lines would not decode correctly.
                        sb.AppendLine("[Console]::OutputEncoding = [System.Text.Encoding]::UTF8");
                        sb.AppendLine("$OutputEncoding = [System.Text.Encoding]::UTF8");
                        // Continue keeps the script running after non-terminating errors, so the
                        // verification loop and the status line are reached even when earlier
                        // steps partly fail.
                        sb.AppendLine("$ErrorActionPreference = 'Continue'");
                        sb.AppendLine("$log = @()");
                        // $err collects one summary per failed stage. It is printed as MZ_ERR
                        // lines only when verification finds the package still present.
                        sb.AppendLine("$err = @()");

                        // 1. Сразу пробуем Remove-AppxPackage -AllUsers
                        sb.AppendLine("try {");
                        sb.AppendLine("    Write-Output 'MZ_LOG:Выполнение Remove-AppxPackage -AllUsers...'");
                        // The all-users removal is tried first. -ErrorAction Stop turns its
                        // failure into a catch, which then retries for the current user only.
                        // Output is discarded so that only tagged lines reach the parser.
                        sb.AppendLine($"    Remove-AppxPackage -Package '{fullName}' -AllUsers -ErrorAction Stop 2>&1 | Out-Null");
                        sb.AppendLine("    Write-Output 'MZ_LOG:Пакет успешно разрегистрирован для всех пользователей.'");
                        sb.AppendLine("} catch {");
                        sb.AppendLine("    $allUsersErr = $_.Exception.Message");
                        sb.AppendLine("    Write-Output \"MZ_LOG:Удаление для AllUsers не завершено: $allUsersErr. Попытка для текущего пользователя...\"");
                        sb.AppendLine("    try {");
                        sb.AppendLine($"        Remove-AppxPackage -Package '{fullName}' -ErrorAction Stop 2>&1 | Out-Null");
                        sb.AppendLine("        Write-Output 'MZ_LOG:Пакет успешно удален для текущего пользователя.'");
                        sb.AppendLine("    } catch {");
                        sb.AppendLine("        $userErr = $_.Exception.Message");
                        // Both error messages are joined into one entry. For example, it reads
                        // AllUsers: <first message> | User: <second message>.
                        sb.AppendLine("        $err += \"AllUsers: $allUsersErr | User: $userErr\"");
                        // This line is printed immediately, and a separate combined entry may be
                        // printed after verification. The error list can therefore hold two
                        // different texts for one failure, and Distinct later removes only exact
                        // repeats.
                        sb.AppendLine("        Write-Output \"MZ_ERR:Ошибка деинсталляции: $userErr\"");
                        sb.AppendLine("    }");
                        sb.AppendLine("}");

                        // 2. Удаляем системный образ (Provisioned Package)
                        if (doProvRemoval)
                        {
                            sb.AppendLine("try {");
                            sb.AppendLine("    Write-Output 'MZ_LOG:Поиск и удаление системного образа (Provisioned Package)...'");
                            // Doubled braces in the C# interpolated string produce literal
                            // script-block braces. An image package is matched when its
                            // DisplayName contains the pattern or its PackageName contains the
                            // full name. For example, BingWeather yields the filter -like
                            // '*BingWeather*'.
                            sb.AppendLine($"    $prov = Get-AppxProvisionedPackage -Online | Where-Object {{ ($_.DisplayName -like '*{pattern}*' -and '{pattern}' -ne '') -or ($_.PackageName -like '*{fullName}*') }}");
                            sb.AppendLine("    if ($prov) {");
                            sb.AppendLine("        foreach ($p in $prov) {");
                            // SilentlyContinue keeps a failed removal from reaching the catch
                            // below. The log line after it is written for every matched package
                            // regardless of the outcome.
                            sb.AppendLine("            Remove-AppxProvisionedPackage -Online -PackageName $p.PackageName -ErrorAction SilentlyContinue | Out-Null");
                            sb.AppendLine("            Write-Output \"MZ_LOG:Системный образ $($p.DisplayName) удален из образа Windows.\"");
                            sb.AppendLine("        }");
                            sb.AppendLine("    } else {");
                            sb.AppendLine("        Write-Output 'MZ_LOG:Системный образ не обнаружен или уже удален.'");
                            sb.AppendLine("    }");
                            sb.AppendLine("} catch {");
                            // Only terminating errors, such as Get-AppxProvisionedPackage itself
                            // failing, reach this catch and get recorded in $err.
                            sb.AppendLine("    $err += \"Provisioned: $($_.Exception.Message)\"");
                            sb.AppendLine("}");
                        }

                        // 3. Проверка верификации (ждем обновления базы данных реестра регистрации пакетов)
                        sb.AppendLine("Write-Output 'MZ_LOG:Ожидание обновления базы данных пакетов Windows...'");
                        sb.AppendLine("$removed = $false");
                        // The loop polls up to 16 times with a 500 ms pause, giving roughly 8
                        // seconds for the package list to drop the exact full name. It exits early
                        // on the first check that finds nothing.
                        sb.AppendLine("for ($i = 0; $i -lt 16; $i++) {");
                        sb.AppendLine($"    $check = Get-AppxPackage -AllUsers -ErrorAction SilentlyContinue | Where-Object {{ $_.PackageFullName -eq '{fullName}' }}");
                        sb.AppendLine("    if (-not $check) {");
                        sb.AppendLine("        $removed = $true");
                        sb.AppendLine("        break");
                        sb.AppendLine("    }");
                        sb.AppendLine("    Start-Sleep -Milliseconds 500");
                        sb.AppendLine("}");
                        sb.AppendLine("if ($removed) {");
                        sb.AppendLine("    Write-Output 'MZ_LOG:Верификация пройдена: компонент удален!'");
                        // The parser keeps the last MZ_STATUS value it sees. Only the exact value
                        // REMOVED_OK is treated as success on the C# side; STILL_PRESENT or no
                        // status at all counts as failure.
                        sb.AppendLine("    Write-Output 'MZ_STATUS:REMOVED_OK'");
                        sb.AppendLine("} else {");
                        sb.AppendLine("    Write-Output 'MZ_STATUS:STILL_PRESENT'");
                        // Stage errors are emitted only on failure. A successful removal therefore
                        // ends with an empty error list unless stderr produced lines.
                        sb.AppendLine("    foreach ($e in $err) { Write-Output \"MZ_ERR:$e\" }");
                        sb.AppendLine("}");

                        // This uses the default 60-second limit. On timeout the helper kills the
                        // process tree and rethrows OperationCanceledException, which the catch
                        // below records as an exception entry.
                        var psResult = await ExecutePowerShellWithLiveProgressAsync(sb.ToString(), msg => ReportProgress(msg, false));
                        var psErrors = psResult.Errors;
                        var status = psResult.Status;

                        // The decision rests only on the verification marker, not on exit code or
                        // error count. Stderr noise on a verified removal still counts as success.
                        if (status == "REMOVED_OK")
                        {
                            // The item is flagged on the UI thread so that bound views see
                            // IsInstalled and IsSelected change.
                            SafeSetAppUninstalled(app);
                            result.SuccessCount++;
                            result.LogEntries.Add($"[OK] {app.Name} успешно удален.");
                            ReportProgress($"[УСПЕХ] {app.Name} успешно удален.");
                        }
                        else
                        {
                            result.FailCount++;
                            // Distinct collapses exact duplicate lines. The fixed message is used
                            // only when neither MZ_ERR lines nor stderr text arrived.
                            string errDetail = psErrors.Count > 0
                                ? string.Join("; ", psErrors.Distinct())
                                : "Компонент заблокирован системой или защищен системной политикой.";
                            result.LogEntries.Add($"[ОШИБКА] {app.Name}: {errDetail}");
                            ReportProgress($"[ОШИБКА] {app.Name}: {errDetail}", isError: true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This covers failures outside the script's own reporting: the process
                        // failing to start, a timeout, or an error while building the script.
                        result.FailCount++;
                        result.LogEntries.Add($"[ИСКЛЮЧЕНИЕ] {app.Name}: {ex.Message}");
                        ReportProgress($"[ИСКЛЮЧЕНИЕ] {app.Name}: {ex.Message}", isError: true);
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// Used for the scan queries. The command is passed as Base64 of UTF-16LE bytes, the form
        /// -EncodedCommand expects, so quotes and pipes in it need no command-line escaping.
        /// Standard error is redirected but its text is not returned.
        /// </summary>
        private static async Task<string> RunPowerShellCommandAsync(string command)
        {
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {b64}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();

            // Reading to the end waits until PowerShell closes stdout. The 30-second limit applies
            // only to the wait for exit that follows.
            string output = await process.StandardOutput.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try { await process.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { process.Kill(true); throw; } // Не оставляем PowerShell работать после таймаута
            // The full stdout text is returned as is. The caller decides whether it is empty and
            // how to parse it.
            return output;
        }

        /// <summary>
        /// Runs a script and classifies each output line by its tag. Logs and errors are returned
        /// in arrival order, Status is the last MZ_STATUS value or empty if none arrived, and
        /// ExitCode is PowerShell's own exit code.
        /// </summary>
        private static async Task<(List<string> Logs, List<string> Errors, string Status, int ExitCode)> ExecutePowerShellWithLiveProgressAsync(string script, Action<string>? onLogMessage = null, int timeoutSeconds = 60)
        {
            var logs = new List<string>();
            var errors = new List<string>();
            // This is written by the output handler and read after the wait. An empty value means
            // the script never printed a status line, for example because it stopped before the
            // verification step.
            string status = string.Empty;

            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {b64}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = new Process { StartInfo = startInfo };
            
            // This runs once per stdout line on a thread-pool thread. Blank lines and the final
            // null that marks end of stream are dropped. A line MZ_LOG:  Done becomes Done after
            // the tag is cut and the text trimmed.
            process.OutputDataReceived += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                string line = e.Data.Trim();

                if (line.StartsWith("MZ_LOG:"))
                {
                    string msg = line.Substring("MZ_LOG:".Length).Trim();
                    logs.Add(msg);
                    onLogMessage?.Invoke(msg);
                }
                else if (line.StartsWith("MZ_STATUS:"))
                {
                    // A later status line overwrites an earlier one, so the value returned is the
                    // last status printed.
                    status = line.Substring("MZ_STATUS:".Length).Trim();
                }
                else if (line.StartsWith("MZ_ERR:"))
                {
                    string err = line.Substring("MZ_ERR:".Length).Trim();
                    lock (errors) errors.Add(err); // stdout и stderr приходят из разных потоков
                }
                else
                {
                    // Untagged stdout lines, such as output a command did not send to Out-Null,
                    // are still shown as log text rather than discarded.
                    logs.Add(line);
                    onLogMessage?.Invoke(line);
                }
            };

            // Every non-blank stderr line is treated as an error. These lines share the list with
            // MZ_ERR entries, so they show up in the failure detail but never change the status.
            process.ErrorDataReceived += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                string err = e.Data.Trim();
                lock (errors) errors.Add(err);
            };

            // The handlers are attached before Start and reading begins right after it, so no
            // early output lines are lost.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            // A timeout kills the whole process tree and rethrows, so callers never see partial
            // results from a script that was cut off.
            try { await process.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { process.Kill(true); throw; }

            // The returned lists are the same instances the handlers filled.
            return (logs, errors, status, process.ExitCode);
        }

        /// <summary>
        /// Checks, in order, msedge.exe under 32-bit then native Program Files, then
        /// InstallLocation from the Edge uninstall key under WOW6432Node, then under the native
        /// path. Each candidate counts only if msedge.exe actually exists there. Any exception is
        /// logged and reported as not installed.
        /// </summary>
        private static (bool IsInstalled, string ExePath, string InstallFolder) GetEdgeInstallationInfo()
        {
            try
            {
                var exePaths = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe")
                };

                foreach (var path in exePaths)
                {
                    if (File.Exists(path))
                    {
                        // The folder is the directory holding msedge.exe, falling back to empty if
                        // GetDirectoryName returns null.
                        return (true, path, Path.GetDirectoryName(path) ?? string.Empty);
                    }
                }

                // Opening the 64-bit view explicitly makes the WOW6432Node and native paths below
                // mean the same keys whether this process runs as 32-bit or 64-bit.
                using var key64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKeyWow64 = key64.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge");
                if (subKeyWow64 != null)
                {
                    // The as-cast yields null for a missing value or one stored as a non-string
                    // type, and that null skips the candidate.
                    string installPath = subKeyWow64.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(installPath))
                    {
                        string exe = Path.Combine(installPath, "msedge.exe");
                        if (File.Exists(exe)) return (true, exe, installPath);
                    }
                }

                using var subKeyNative = key64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft Edge");
                if (subKeyNative != null)
                {
                    string installPath = subKeyNative.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(installPath))
                    {
                        string exe = Path.Combine(installPath, "msedge.exe");
                        if (File.Exists(exe)) return (true, exe, installPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
            }

            // This is reached when no candidate had msedge.exe on disk or an exception was logged
            // above. The scan then adds no Edge entry.
            return (false, string.Empty, string.Empty);
        }

        /// <summary>
        /// Полное удаление Microsoft Edge.
        /// Завершает процессы, снимает NoRemove в реестре, запускает setup.exe --uninstall,
        /// при неудаче очищает службы, задачи планировщика, пакеты AppX, реестр, ярлыки и удаляет папку Application.
        /// </summary>
        private static async Task UninstallMicrosoftEdgeAsync(BloatwareAppInfo app, BloatwareUninstallResult result, IProgress<BloatwareProgressUpdate>? progress, int index, int totalCount)
        {
            // This mirrors ReportProgress in UninstallAppsAsync, using the index and total passed
            // in by the batch loop.
            void Report(string msg, bool isError = false)
            {
                progress?.Report(new BloatwareProgressUpdate
                {
                    CurrentIndex = index,
                    TotalCount = totalCount,
                    CurrentAppName = app.Name,
                    StatusMessage = isError ? $"Ошибка: {app.Name}" : $"Удаление: {app.Name}...",
                    DetailLog = msg,
                    IsError = isError
                });
            }

            Report($"Подготовка к деинсталляции {app.Name}...");

            try
            {
                // The script runs in stages: stop processes, clear NoRemove, run Edge's own
                // setup.exe uninstaller, fall back to direct removal of services, tasks, packages,
                // registry keys, shortcuts and files, and finally poll for msedge.exe. Only that
                // final poll decides the reported status.
                var sb = new StringBuilder();
                sb.AppendLine("[Console]::OutputEncoding = [System.Text.Encoding]::UTF8");
                sb.AppendLine("$OutputEncoding = [System.Text.Encoding]::UTF8");
                sb.AppendLine("$ErrorActionPreference = 'Continue'");
                sb.AppendLine("$err = @()");

                // 1. Убить все активные процессы Edge и его обновлений
                sb.AppendLine("Write-Output 'MZ_LOG:Завершение активных процессов браузера Edge...'");
                // Processes are stopped by name, which includes any running process named setup or
                // edge, not only Edge binaries. The 500 ms pause that follows gives them time to
                // exit before files are touched.
                sb.AppendLine("Get-Process msedge, msedgewebview2, MicrosoftEdgeUpdate, chredge, edge, setup -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("Start-Sleep -Milliseconds 500");

                // 2. Снять NoRemove из всех веток реестра
                sb.AppendLine("Write-Output 'MZ_LOG:Снятие системной блокировки NoRemove в реестре...'");
                // NoRemove is set to 0 in both the 32-bit and native uninstall keys. Missing keys
                // are ignored silently.
                sb.AppendLine("Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft Edge' -Name 'NoRemove' -Value 0 -ErrorAction SilentlyContinue");
                sb.AppendLine("Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft Edge' -Name 'NoRemove' -Value 0 -ErrorAction SilentlyContinue");

                // 3. Ищем актуальный setup.exe и запускаем его с параметрами --uninstall
                sb.AppendLine("$edgeSetup = Get-Item 'C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\*\\Installer\\setup.exe' -ErrorAction SilentlyContinue | Select-Object -Last 1 -ExpandProperty FullName");
                // The native Program Files location is tried only when nothing was found under
                // Program Files (x86). Select-Object -Last 1 takes the last wildcard match, which
                // depends on how the version folders are ordered.
                sb.AppendLine("if (-not $edgeSetup) {");
                sb.AppendLine("    $edgeSetup = Get-Item 'C:\\Program Files\\Microsoft\\Edge\\Application\\*\\Installer\\setup.exe' -ErrorAction SilentlyContinue | Select-Object -Last 1 -ExpandProperty FullName");
                sb.AppendLine("}");
                // -1 marks setup.exe as not found. Because -1 is not 0, a missing installer always
                // leads into the direct removal branch.
                sb.AppendLine("$setupExit = -1");
                sb.AppendLine("if ($edgeSetup -and (Test-Path $edgeSetup)) {");
                sb.AppendLine("    Write-Output \"MZ_LOG:Запуск штатного установщика $edgeSetup (--uninstall)...\"");
                // -Wait blocks until setup exits, and that time counts toward the 600-second limit
                // given to the whole script.
                sb.AppendLine("    $p = Start-Process -FilePath $edgeSetup -ArgumentList '--uninstall --msedge --channel=stable --system-level --verbose-logging --force-uninstall' -Wait -PassThru -NoNewWindow");
                sb.AppendLine("    $setupExit = $p.ExitCode");
                sb.AppendLine("    Write-Output \"MZ_LOG:Установщик setup.exe завершил работу (код выхода: $setupExit).\"");
                sb.AppendLine("}");

                // Если msedge.exe всё ещё физически есть на диске или setup.exe вернул ненулевой код:
                sb.AppendLine("$hasExe = (Test-Path 'C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe') -or (Test-Path 'C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe')");
                // Direct removal runs when msedge.exe remains on disk, when setup returned
                // nonzero, or when setup was not found. If setup returned 0 and the exe is gone,
                // stages A to G are skipped and the script goes straight to verification.
                sb.AppendLine("if ($hasExe -or $setupExit -ne 0) {");
                // Exit code 93 changes only the log message. Both branches continue with the same
                // removal steps.
                sb.AppendLine("    if ($setupExit -eq 93) {");
                sb.AppendLine("        Write-Output 'MZ_LOG:Код 93: деинсталляция Edge ограничена политикой Microsoft в данном регионе. Применяется прямое удаление...'");
                sb.AppendLine("    } else {");
                sb.AppendLine("        Write-Output 'MZ_LOG:Выполняется прямое системное удаление компонентов Edge...'");
                sb.AppendLine("    }");

                // A. Остановить и выключить службы EdgeUpdate
                sb.AppendLine("    Write-Output 'MZ_LOG:Остановка и отключение служб фонового обновления EdgeUpdate...'");
                // Update services are stopped and then set to Disabled, so they do not start again
                // on their own. Missing services are ignored.
                sb.AppendLine("    Stop-Service -Name 'edgeupdate', 'edgeupdatem' -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("    Set-Service -Name 'edgeupdate', 'edgeupdatem' -StartupType Disabled -ErrorAction SilentlyContinue");

                // B. Удаляем все задачи планировщика
                sb.AppendLine("    Write-Output 'MZ_LOG:Удаление задач планировщика Windows EdgeUpdate...'");
                // Tasks under the EdgeUpdate folder and tasks named MicrosoftEdge-something are
                // unregistered without prompting.
                sb.AppendLine("    Get-ScheduledTask -TaskPath '\\Microsoft\\EdgeUpdate\\*' -ErrorAction SilentlyContinue | Unregister-ScheduledTask -Confirm:$false -ErrorAction SilentlyContinue");
                sb.AppendLine("    Get-ScheduledTask -TaskName 'MicrosoftEdge*' -ErrorAction SilentlyContinue | Unregister-ScheduledTask -Confirm:$false -ErrorAction SilentlyContinue");

                // C. Удаляем AppX пакеты Edge
                sb.AppendLine("    Write-Output 'MZ_LOG:Удаление связанных пакетов AppX и Provisioned Edge...'");
                // AppX removal runs for all users and then for the current user. Image packages
                // are handled in a try whose catch is empty, so none of these steps add to $err.
                sb.AppendLine("    Get-AppxPackage *MicrosoftEdge* -AllUsers -ErrorAction SilentlyContinue | Remove-AppxPackage -AllUsers -ErrorAction SilentlyContinue");
                sb.AppendLine("    Get-AppxPackage *MicrosoftEdge* -ErrorAction SilentlyContinue | Remove-AppxPackage -ErrorAction SilentlyContinue");
                sb.AppendLine("    try {");
                sb.AppendLine("        $prov = Get-AppxProvisionedPackage -Online | Where-Object DisplayName -like '*MicrosoftEdge*'");
                sb.AppendLine("        if ($prov) { foreach ($p in $prov) { Remove-AppxProvisionedPackage -Online -PackageName $p.PackageName -ErrorAction SilentlyContinue | Out-Null } }");
                sb.AppendLine("    } catch { }");

                // D. Удаляем ключи реестра Uninstall и EdgeUpdate\Clients
                sb.AppendLine("    Write-Output 'MZ_LOG:Очистка записей реестра деинсталляции и интеграции...'");
                // Uninstall entries in both HKLM views and in HKCU are deleted, along with the
                // EdgeUpdate client keys for the GUID shown, in both views.
                sb.AppendLine("    Remove-Item -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft Edge' -Recurse -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("    Remove-Item -Path 'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft Edge' -Recurse -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("    Remove-Item -Path 'HKCU:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft Edge' -Recurse -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("    Remove-Item -Path 'HKLM:\\SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}' -Recurse -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("    Remove-Item -Path 'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{56EB18F8-B008-4CBD-B6D2-8C97FE7E9062}' -Recurse -Force -ErrorAction SilentlyContinue");

                // E. Устанавливаем флаг DoNotUpdateToEdgeWithChromium для предотвращения повторной установки Edge
                sb.AppendLine("    Write-Output 'MZ_LOG:Установка запрета повторной установки Edge в реестре...'");
                // Each EdgeUpdate key is created if absent before its DWORD value is set to 1,
                // because Set-ItemProperty needs the key to exist. Both registry views get the
                // value.
                sb.AppendLine("    if (-not (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\EdgeUpdate')) { New-Item -Path 'HKLM:\\SOFTWARE\\Microsoft\\EdgeUpdate' -Force | Out-Null }");
                sb.AppendLine("    Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\EdgeUpdate' -Name 'DoNotUpdateToEdgeWithChromium' -Value 1 -Type DWord -Force -ErrorAction SilentlyContinue");
                sb.AppendLine("    if (-not (Test-Path 'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate')) { New-Item -Path 'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate' -Force | Out-Null }");
                sb.AppendLine("    Set-ItemProperty -Path 'HKLM:\\SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate' -Name 'DoNotUpdateToEdgeWithChromium' -Value 1 -Type DWord -Force -ErrorAction SilentlyContinue");

                // F. Удаляем ярлыки Edge (рабочий стол, меню Пуск, панель задач)
                sb.AppendLine("    Write-Output 'MZ_LOG:Удаление ярлыков Edge с рабочего стола и из меню Пуск...'");
                // The doubled backslashes in the C# source become single ones in the script. The
                // environment variables expand inside the double-quoted PowerShell strings.
                sb.AppendLine("    $shortcuts = @(");
                sb.AppendLine("        \"$env:ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\Microsoft Edge.lnk\",");
                sb.AppendLine("        \"$env:PUBLIC\\Desktop\\Microsoft Edge.lnk\",");
                sb.AppendLine("        \"$env:USERPROFILE\\Desktop\\Microsoft Edge.lnk\",");
                sb.AppendLine("        \"$env:APPDATA\\Microsoft\\Windows\\Start Menu\\Programs\\Microsoft Edge.lnk\",");
                sb.AppendLine("        \"$env:APPDATA\\Microsoft\\Internet Explorer\\Quick Launch\\Microsoft Edge.lnk\",");
                sb.AppendLine("        \"$env:APPDATA\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar\\Microsoft Edge.lnk\"");
                sb.AppendLine("    )");
                // Each shortcut is deleted only if present. Failures are ignored.
                sb.AppendLine("    foreach ($s in $shortcuts) { if (Test-Path $s) { Remove-Item $s -Force -ErrorAction SilentlyContinue } }");

                // G. Жесткое физическое удаление папки Edge/Application
                sb.AppendLine("    Write-Output 'MZ_LOG:Удаление файлов приложения Microsoft Edge...'");
                // These folders are fixed paths on drive C.
                sb.AppendLine("    $edgeDirs = @('C:\\Program Files (x86)\\Microsoft\\Edge\\Application', 'C:\\Program Files\\Microsoft\\Edge\\Application')");
                sb.AppendLine("    foreach ($d in $edgeDirs) {");
                sb.AppendLine("        if (Test-Path $d) {");
                // takeown with /r /d y takes ownership recursively and answers yes to prompts.
                // icacls then grants Administrators full control recursively, continuing past
                // errors with /c.
                sb.AppendLine("            & takeown /f $d /r /d y 2>&1 | Out-Null");
                sb.AppendLine("            & icacls $d /grant \"administrators:F\" /t /c /q 2>&1 | Out-Null");
                sb.AppendLine("            try {");
                // The whole tree is removed first. If that fails, the catch deletes files one by
                // one, ignoring each failure, so locked files may remain and make verification
                // fail.
                sb.AppendLine("                Remove-Item -Path $d -Recurse -Force -ErrorAction Stop");
                sb.AppendLine("            } catch {");
                sb.AppendLine("                Get-ChildItem -Path $d -Recurse -Force -ErrorAction SilentlyContinue | ForEach-Object {");
                sb.AppendLine("                    try { Remove-Item -Path $_.FullName -Force -ErrorAction SilentlyContinue } catch {}");
                sb.AppendLine("                }");
                sb.AppendLine("            }");
                sb.AppendLine("        }");
                sb.AppendLine("    }");
                sb.AppendLine("}");

                // 4. Проверяем, исчез ли msedge.exe
                sb.AppendLine("Write-Output 'MZ_LOG:Проверка отсутствия msedge.exe в системе...'");
                sb.AppendLine("$removed = $false");
                // This polls up to 12 times with 500 ms pauses, roughly 6 seconds, checking both
                // fixed exe paths.
                sb.AppendLine("for ($i = 0; $i -lt 12; $i++) {");
                sb.AppendLine("    $hasExe = (Test-Path 'C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe') -or (Test-Path 'C:\\Program Files\\Microsoft\\Edge\\Application\\msedge.exe')");
                sb.AppendLine("    if (-not $hasExe) {");
                sb.AppendLine("        $removed = $true");
                sb.AppendLine("        break");
                sb.AppendLine("    }");
                sb.AppendLine("    Start-Sleep -Milliseconds 500");
                sb.AppendLine("}");
                sb.AppendLine("if ($removed) {");
                sb.AppendLine("    Write-Output 'MZ_LOG:Верификация пройдена: Microsoft Edge успешно удален!'");
                sb.AppendLine("    Write-Output 'MZ_STATUS:REMOVED_OK'");
                sb.AppendLine("} else {");
                // The error line comes before the status line, so it is already in the error list
                // when the C# side reads the failure.
                sb.AppendLine("    Write-Output 'MZ_ERR:Файлы msedge.exe заблокированы системой или процессами.'");
                sb.AppendLine("    Write-Output 'MZ_STATUS:STILL_PRESENT'");
                sb.AppendLine("}");

                var psResult = await ExecutePowerShellWithLiveProgressAsync(sb.ToString(), msg => Report(msg), timeoutSeconds: 600); // setup.exe, takeown /r и icacls /t идут минутами
                var psErrors = psResult.Errors;
                var status = psResult.Status;

                // As with AppX removal, only the verification marker counts. A failed setup.exe
                // still ends in success if direct removal made msedge.exe disappear.
                if (status == "REMOVED_OK")
                {
                    SafeSetAppUninstalled(app);
                    result.SuccessCount++;
                    result.LogEntries.Add($"[OK] {app.Name} успешно деинсталлирован.");
                    Report($"[УСПЕХ] {app.Name} полностью удален из системы!");
                }
                else
                {
                    result.FailCount++;
                    // The fixed message is used only when neither MZ_ERR lines nor stderr text
                    // arrived. Otherwise distinct error lines are joined with semicolons.
                    string errDetail = psErrors.Count > 0
                        ? string.Join("; ", psErrors.Distinct())
                        : "Браузер заблокирован активными процессами или защищен системой.";
                    result.LogEntries.Add($"[ОШИБКА] {app.Name}: {errDetail}");
                    Report($"[ОШИБКА] {app.Name}: {errDetail}", isError: true);
                }
            }
            catch (Exception ex)
            {
                // Catches script-level failures such as a failed PowerShell start or the
                // 600-second timeout. It records them in the shared batch result the same way the
                // AppX path does.
                result.FailCount++;
                result.LogEntries.Add($"[ИСКЛЮЧЕНИЕ] {app.Name}: {ex.Message}");
                Report($"[ИСКЛЮЧЕНИЕ] {app.Name}: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Marks the item as removed so UI bindings update on the dispatcher thread. When a WPF
        /// application exists and the caller is on another thread, Invoke runs the change
        /// synchronously on the UI thread and blocks the worker until it is done. Otherwise the
        /// properties are set directly.
        /// </summary>
        private static void SafeSetAppUninstalled(BloatwareAppInfo app)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() =>
                {
                    app.IsInstalled = false;
                    app.IsSelected = false;
                });
                return;
            }
            // This direct path covers both being already on the UI thread and running with no WPF
            // application.
            app.IsInstalled = false;
            app.IsSelected = false;
        }
    }
}
