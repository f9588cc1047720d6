/*
 * Code-behind for the tweaks page. It builds a table of tweak definitions, each linking a named
 * ToggleSwitch to a state query and an apply/revert pair on TweaksService, and it provides view
 * switching and log-subscription plumbing. The service is created in the constructor with the
 * page's own LogService. OnLog handlers are attached through SubscribeLogHandler, which keeps at
 * most one attached and lets Unloaded remove it. Unloading also stops timer-resolution polling.
 * InitializeTweakDefinitions fills the table on its first call only, and SwitchViewAsync
 * cross-fades between two elements, 150 ms out and 150 ms in.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;
using IxtaTia.Services;

namespace IxtaTia.Views.Pages
{
    public partial class TweaksPage : Page
    {
        /// <summary>
        /// Receives this page's LogService, the same instance whose OnLog event SubscribeLogHandler
        /// attaches to.
        /// </summary>
        private readonly TweaksService _tweaksService;

        private readonly LogService _logService = new();
        /// <summary>
        /// Taken from the shared Instance rather than created here, so the page uses the same
        /// object as any other code that reads Instance.
        /// </summary>
        private readonly TimerResolutionService _timerService = TimerResolutionService.Instance;
        /// <summary>
        /// Null until polling is set up. StopTimerResolutionPolling is called from the Unloaded
        /// handler.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _timerPollTimer;

        // Кэш состояний твиков с момента входа на страницу
        private readonly Dictionary<ToggleSwitch, bool> _initialStates = [];

        private bool _isLoadingStates;
        /// <summary>
        /// Not readonly, so the whole list can be swapped for a new one instead of only being
        /// cleared.
        /// </summary>
        private List<PendingTweakChange> _currentPendingChanges = [];
        private readonly System.Text.StringBuilder _logBuilder = new();
        /// <summary>
        /// Keeps the exact delegate that was attached. Removing an event handler needs that same
        /// instance, and an equivalent new lambda would not match and would stay attached.
        /// </summary>
        private Action<LogEntry>? _logHandler;
        /// <summary>
        /// Filled by InitializeTweakDefinitions in the order of its Add calls, which groups the
        /// entries by category.
        /// </summary>
        private readonly List<TweakItemDefinition> _tweakDefinitions = [];

        public TweaksPage()
        {
            // Built before InitializeComponent, so the service exists before any XAML-created
            // controls or events can reach it.
            _tweaksService = new TweaksService(_logService);
            InitializeComponent();

            // Выполняем полную синхронную очистку при программном или плановом выходе со страницы Твиков
            this.Unloaded += (_, _) =>
            {
                // UnsubscribeLogHandler does nothing when no handler is attached, so repeated
                // Unloaded events cause no double removal. After this, log entries no longer reach
                // the page's handler.
                UnsubscribeLogHandler();
                StopTimerResolutionPolling();
            };
        }

        /// <summary>
        /// Replaces any earlier handler, so at most one is ever attached through this method. For
        /// example, subscribing A and then B leaves only B receiving entries.
        /// </summary>
        private void SubscribeLogHandler(Action<LogEntry> handler)
        {
            // Must run before the field is overwritten, or the old delegate could no longer be
            // removed.
            UnsubscribeLogHandler();
            _logHandler = handler;
            _logService.OnLog += _logHandler;
        }

        private void UnsubscribeLogHandler()
        {
            // Returns quietly when nothing is attached.
            if (_logHandler != null)
            {
                _logService.OnLog -= _logHandler;
                // Clearing the field makes a second call a no-op instead of removing the same
                // delegate again.
                _logHandler = null;
            }
        }

        /// <summary>
        /// Builds one TweakItemDefinition per tweak. Each binds a named toggle to its service calls
        /// through lambdas that read _tweaksService when they run, not when they are built. In
        /// every entry, QueryState returning true means the state that ApplyAction produces, even
        /// where the name reads "Enabled", "Shown" or "Optimized" rather than "Disabled". So an on
        /// switch always means the tweak is applied. The table holds 45 entries: 14 in Базовое, 4
        /// in Безопасность, 13 in Кастомизация, 5 in Электропитание and 9 in Приватность.
        /// </summary>
        private void InitializeTweakDefinitions()
        {
            // Makes repeated calls harmless. Any call after the first returns before adding, so no
            // tweak is listed twice.
            if (_tweakDefinitions.Count > 0) return;

            // First of the 14 Базовое entries. Within a category the icon can differ, as
            // CloudSearch, WerSvc and SwapEffectUpgradeEnable show, so Category rather than
            // CategoryIcon identifies the group.
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleMouseAcceleration,
                Name = "Акселерация мыши",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsMouseAccelerationDisabled(),
                ApplyAction = () => _tweaksService.ApplyMouseAccelerationTweakAsync(),
                RevertAction = () => _tweaksService.RevertMouseAccelerationTweakAsync()
            });

            // —  Отключение обновления драйверов
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleDriverUpdate,
                Name = "Обновление драйверов",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsDriverUpdateDisabled(),
                ApplyAction = () => _tweaksService.ApplyDriverUpdateTweakAsync(),
                RevertAction = () => _tweaksService.RevertDriverUpdateTweakAsync()
            });

            // —  Отключение уведомлений
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleNotifications,
                Name = "Уведомления Windows",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsNotificationsDisabled(),
                ApplyAction = () => _tweaksService.ApplyNotificationsTweakAsync(),
                RevertAction = () => _tweaksService.RevertNotificationsTweakAsync()
            });

            // —  Отключение автообновления Store
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleStoreAutoUpdate,
                Name = "Автообновление Store",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsStoreAutoUpdateDisabled(),
                ApplyAction = () => _tweaksService.ApplyStoreAutoUpdateTweakAsync(),
                RevertAction = () => _tweaksService.RevertStoreAutoUpdateTweakAsync()
            });

            // —  Game Bar в фоне
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleGameBar,
                Name = "Game Bar и фоновая запись",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsGameBarDisabled(),
                ApplyAction = () => _tweaksService.ApplyGameBarTweakAsync(),
                RevertAction = () => _tweaksService.RevertGameBarTweakAsync()
            });

            // —  Отключение доставки обновлений
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleDeliveryOptimization,
                Name = "Оптимизация доставки DoSvc",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsDeliveryOptimizationDisabled(),
                ApplyAction = () => _tweaksService.ApplyDeliveryOptimizationTweakAsync(),
                RevertAction = () => _tweaksService.RevertDeliveryOptimizationTweakAsync()
            });

            // —  Отключение фоновой работы Edge
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleEdgeBackground,
                Name = "Фоновые процессы Edge",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsEdgeBackgroundDisabled(),
                ApplyAction = () => _tweaksService.ApplyEdgeBackgroundTweakAsync(),
                RevertAction = () => _tweaksService.RevertEdgeBackgroundTweakAsync()
            });

            // —  Отключение интеграции OneDrive
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleOneDrive,
                Name = "Интеграция OneDrive",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsOneDriveDisabled(),
                ApplyAction = () => _tweaksService.ApplyOneDriveTweakAsync(),
                RevertAction = () => _tweaksService.RevertOneDriveTweakAsync()
            });

            // —  Win32PrioritySeparation
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleWin32PrioritySeparation,
                Name = "Кванты приоритета CPU (Win32PrioritySeparation)",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsWin32PrioritySeparationOptimized(),
                ApplyAction = () => _tweaksService.ApplyWin32PrioritySeparationTweakAsync(),
                RevertAction = () => _tweaksService.RevertWin32PrioritySeparationTweakAsync()
            });

            // —  SvcHostSplitThreshold
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleSvcHostSplitThreshold,
                Name = "Группировка процессов svchost.exe",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsSvcHostSplitThresholdOptimized(),
                ApplyAction = () => _tweaksService.ApplySvcHostSplitThresholdTweakAsync(),
                RevertAction = () => _tweaksService.RevertSvcHostSplitThresholdTweakAsync()
            });

            // —  NtfsDisableLastAccessUpdate
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleNtfsLastAccess,
                Name = "Оптимизация NTFS (Last Access Time)",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsNtfsLastAccessOptimized(),
                ApplyAction = () => _tweaksService.ApplyNtfsLastAccessTweakAsync(),
                RevertAction = () => _tweaksService.RevertNtfsLastAccessTweakAsync()
            });

            // —  AllowCloudSearch
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleCloudSearch,
                Name = "Облачный поиск учетной записи",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.Search24,
                QueryState = () => _tweaksService.IsCloudSearchDisabled(),
                ApplyAction = () => _tweaksService.ApplyCloudSearchTweakAsync(),
                RevertAction = () => _tweaksService.RevertCloudSearchTweakAsync()
            });

            // —  WerSvc
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleWindowsErrorReporting,
                Name = "Служба отчетов об ошибках (WerSvc)",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.Bug24,
                QueryState = () => _tweaksService.IsWindowsErrorReportingDisabled(),
                ApplyAction = () => _tweaksService.ApplyWindowsErrorReportingTweakAsync(),
                RevertAction = () => _tweaksService.RevertWindowsErrorReportingTweakAsync()
            });

            // —  SwapEffectUpgradeEnable
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleWindowedGamesOptimization,
                Name = "Оптимизация оконных игр (SwapEffectUpgradeEnable)",
                Category = "Базовое",
                CategoryIcon = SymbolRegular.WindowArrowUp24,
                QueryState = () => _tweaksService.IsWindowedGamesOptimizationApplied(),
                ApplyAction = () => _tweaksService.ApplyWindowedGamesOptimizationTweakAsync(),
                RevertAction = () => _tweaksService.RevertWindowedGamesOptimizationTweakAsync()
            });

            // —  Отключение уведомлений Центра безопасности
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleSecurityCenterNotifications,
                Name = "Уведомления Центра безопасности",
                Category = "Безопасность",
                CategoryIcon = SymbolRegular.Shield24,
                QueryState = () => _tweaksService.IsSecurityCenterNotificationsDisabled(),
                ApplyAction = () => _tweaksService.ApplySecurityCenterNotificationsTweakAsync(),
                RevertAction = () => _tweaksService.RevertSecurityCenterNotificationsTweakAsync()
            });

            // —  UAC
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleUac,
                Name = "Контроль учетных записей (UAC)",
                Category = "Безопасность",
                CategoryIcon = SymbolRegular.Shield24,
                QueryState = () => _tweaksService.IsUacDisabled(),
                ApplyAction = () => _tweaksService.ApplyUacTweakAsync(),
                RevertAction = () => _tweaksService.RevertUacTweakAsync()
            });

            // —  BitLocker
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleBitLockerEncryption,
                Name = "Шифрование BitLocker",
                Category = "Безопасность",
                CategoryIcon = SymbolRegular.Shield24,
                QueryState = () => _tweaksService.IsBitLockerEncryptionDisabled(),
                ApplyAction = () => _tweaksService.ApplyBitLockerEncryptionTweakAsync(),
                RevertAction = () => _tweaksService.RevertBitLockerEncryptionTweakAsync()
            });

            // —  Remote Assistance
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleRemoteAssistance,
                Name = "Удаленный помощник (Remote Assistance)",
                Category = "Безопасность",
                CategoryIcon = SymbolRegular.Shield24,
                QueryState = () => _tweaksService.IsRemoteAssistanceDisabled(),
                ApplyAction = () => _tweaksService.ApplyRemoteAssistanceTweakAsync(),
                RevertAction = () => _tweaksService.RevertRemoteAssistanceTweakAsync()
            });

            // —  MenuShowDelay
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleMenuShowDelay,
                Name = "Задержка меню (MenuShowDelay)",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsMenuShowDelayOptimized(),
                ApplyAction = () => _tweaksService.ApplyMenuShowDelayTweakAsync(),
                RevertAction = () => _tweaksService.RevertMenuShowDelayTweakAsync()
            });

            // Part of Кастомизация. The query asks whether Bing search is disabled, so applying
            // this tweak turns web search off and reverting turns it back on.
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleBingSearch,
                Name = "Веб-поиск Bing в меню Пуск",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsBingSearchDisabled(),
                ApplyAction = () => _tweaksService.ApplyBingSearchTweakAsync(),
                RevertAction = () => _tweaksService.RevertBingSearchTweakAsync()
            });

            // —  Картинка-реклама в Пуск
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleStartAds,
                Name = "Реклама в меню Пуск",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsStartAdsDisabled(),
                ApplyAction = () => _tweaksService.ApplyStartAdsTweakAsync(),
                RevertAction = () => _tweaksService.RevertStartAdsTweakAsync()
            });

            // —  Отключение виджетов
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleWidgets,
                Name = "Виджеты Win 11 / Новости",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsWidgetsDisabled(),
                ApplyAction = () => _tweaksService.ApplyWidgetsTweakAsync(),
                RevertAction = () => _tweaksService.RevertWidgetsTweakAsync()
            });

            // —  Отключение залипания клавиш
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleStickyKeys,
                Name = "Залипание клавиш (Shift)",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsStickyKeysDisabled(),
                ApplyAction = () => _tweaksService.ApplyStickyKeysTweakAsync(),
                RevertAction = () => _tweaksService.RevertStickyKeysTweakAsync()
            });

            // —  Возврат Photo Viewer
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = TogglePhotoViewer,
                Name = "Windows Photo Viewer",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsPhotoViewerEnabled(),
                ApplyAction = () => _tweaksService.ApplyPhotoViewerTweakAsync(),
                RevertAction = () => _tweaksService.RevertPhotoViewerTweakAsync()
            });

            // —  TakeOwnership
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleTakeOwnership,
                Name = "Пункт «Стать владельцем»",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsTakeOwnershipEnabled(),
                ApplyAction = () => _tweaksService.ApplyTakeOwnershipTweakAsync(),
                RevertAction = () => _tweaksService.RevertTakeOwnershipTweakAsync()
            });

            // —  Возврат классического контекстного меню
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleClassicContextMenu,
                Name = "Классическое контекстное меню",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsClassicContextMenuEnabled(),
                ApplyAction = () => _tweaksService.ApplyClassicContextMenuTweakAsync(),
                RevertAction = () => _tweaksService.RevertClassicContextMenuTweakAsync()
            });

            // —  HideFileExt
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleFileExtensions,
                Name = "Отображение расширений файлов",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsFileExtensionsShown(),
                ApplyAction = () => _tweaksService.ApplyFileExtensionsTweakAsync(),
                RevertAction = () => _tweaksService.RevertFileExtensionsTweakAsync()
            });

            // —  Hidden
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleHiddenFiles,
                Name = "Отображение скрытых файлов",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsHiddenFilesShown(),
                ApplyAction = () => _tweaksService.ApplyHiddenFilesTweakAsync(),
                RevertAction = () => _tweaksService.RevertHiddenFilesTweakAsync()
            });

            // —  LaunchTo This PC
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleLaunchToThisPc,
                Name = "Открытие «Этот компьютер» в Проводнике",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsLaunchToThisPcEnabled(),
                ApplyAction = () => _tweaksService.ApplyLaunchToThisPcTweakAsync(),
                RevertAction = () => _tweaksService.RevertLaunchToThisPcTweakAsync()
            });

            // —  UseCompactMode
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleCompactMode,
                Name = "Компактный вид Проводника",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.SlideLink24,
                QueryState = () => _tweaksService.IsCompactModeEnabled(),
                ApplyAction = () => _tweaksService.ApplyCompactModeTweakAsync(),
                RevertAction = () => _tweaksService.RevertCompactModeTweakAsync()
            });

            // —  ShowRecommendations
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleExplorerRecommendations,
                Name = "Рекомендации в Проводнике",
                Category = "Кастомизация",
                CategoryIcon = SymbolRegular.Clock24,
                QueryState = () => _tweaksService.IsExplorerRecommendationsDisabled(),
                ApplyAction = () => _tweaksService.ApplyExplorerRecommendationsTweakAsync(),
                RevertAction = () => _tweaksService.RevertExplorerRecommendationsTweakAsync()
            });

            // First of the Электропитание entries. These call service methods without an Async
            // suffix, but they still have to return Task<TweakResult> to fit the Func types.
            // QueryState is true only while this specific plan is active, so the switch reads off
            // under any other plan. Reverting always selects the balanced plan, whatever plan was
            // active before.
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleUltimatePowerPlan,
                Name = "Схема «IxtaTia Performance»",
                Category = "Электропитание",
                CategoryIcon = SymbolRegular.Power24,
                QueryState = () => _tweaksService.IsUltimatePowerPlanActive(),
                ApplyAction = () => _tweaksService.SetUltimatePowerPlan(),
                RevertAction = () => _tweaksService.SetBalancedPowerPlan()
            });

            // —  Отключение гибернации
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleHibernation,
                Name = "Отключение гибернации",
                Category = "Электропитание",
                CategoryIcon = SymbolRegular.Power24,
                QueryState = () => _tweaksService.IsHibernationDisabled(),
                ApplyAction = () => _tweaksService.DisableHibernation(),
                RevertAction = () => _tweaksService.EnableHibernation()
            });

            // —  Power Throttling
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = TogglePowerThrottling,
                Name = "Power Throttling процессора",
                Category = "Электропитание",
                CategoryIcon = SymbolRegular.Power24,
                QueryState = () => _tweaksService.IsPowerThrottlingDisabled(),
                ApplyAction = () => _tweaksService.DisablePowerThrottling(),
                RevertAction = () => _tweaksService.EnablePowerThrottling()
            });

            // —  USB Selective Suspend
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleUsbSelectiveSuspend,
                Name = "USB Selective Suspend",
                Category = "Электропитание",
                CategoryIcon = SymbolRegular.Power24,
                QueryState = () => _tweaksService.IsUsbSelectiveSuspendDisabled(),
                ApplyAction = () => _tweaksService.DisableUsbSelectiveSuspend(),
                RevertAction = () => _tweaksService.EnableUsbSelectiveSuspend()
            });

            // —  MaintenanceWakeUp
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleMaintenanceWakeUp,
                Name = "Пробуждение для обслуживания",
                Category = "Электропитание",
                CategoryIcon = SymbolRegular.Storage24,
                QueryState = () => _tweaksService.IsMaintenanceWakeUpDisabled(),
                ApplyAction = () => _tweaksService.ApplyMaintenanceWakeUpTweakAsync(),
                RevertAction = () => _tweaksService.RevertMaintenanceWakeUpTweakAsync()
            });

            // —  Отключение телеметрии
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleTelemetryPrivacy,
                Name = "Телеметрия Windows",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.DataUsage24,
                QueryState = () => _tweaksService.IsTelemetryPrivacyApplied(),
                ApplyAction = () => _tweaksService.ApplyTelemetryPrivacy(),
                RevertAction = () => _tweaksService.RevertTelemetryPrivacy()
            });

            // —  DiagTrack на клиенте
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleDiagTrackPrivacy,
                Name = "Служба телеметрии DiagTrack",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.DataUsage24,
                QueryState = () => _tweaksService.IsDiagTrackPrivacyApplied(),
                ApplyAction = () => _tweaksService.ApplyDiagTrackPrivacy(),
                RevertAction = () => _tweaksService.RevertDiagTrackPrivacy()
            });

            // —  AdvertisingId
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleAdvertisingIdPrivacy,
                Name = "Рекламный идентификатор",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.DataUsage24,
                QueryState = () => _tweaksService.IsAdvertisingIdPrivacyApplied(),
                ApplyAction = () => _tweaksService.ApplyAdvertisingIdPrivacy(),
                RevertAction = () => _tweaksService.RevertAdvertisingIdPrivacy()
            });

            // —  InputPersonalization
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleInputTelemetryPrivacy,
                Name = "Телеметрия ввода и рукописного текста",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.DataUsage24,
                QueryState = () => _tweaksService.IsInputTelemetryPrivacyApplied(),
                ApplyAction = () => _tweaksService.ApplyInputTelemetryPrivacy(),
                RevertAction = () => _tweaksService.RevertInputTelemetryPrivacy()
            });

            // Part of the nine Приватность entries. Here too QueryState being true means the
            // privacy restriction is in place, which matches what ApplyFeedbackPrivacy sets.
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleFeedbackPrivacy,
                Name = "Запросы отзывов Windows (SIUF)",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.DataUsage24,
                QueryState = () => _tweaksService.IsFeedbackPrivacyApplied(),
                ApplyAction = () => _tweaksService.ApplyFeedbackPrivacy(),
                RevertAction = () => _tweaksService.RevertFeedbackPrivacy()
            });

            // —  Отключение задач телеметрии
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleScheduledTasksTelemetry,
                Name = "Задачи телеметрии в планировщике",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.DataUsage24,
                QueryState = () => _tweaksService.IsScheduledTasksTelemetryDisabled(),
                ApplyAction = () => _tweaksService.ApplyScheduledTasksTelemetryTweakAsync(),
                RevertAction = () => _tweaksService.RevertScheduledTasksTelemetryTweakAsync()
            });

            // —  Windows Copilot
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleWindowsCopilot,
                Name = "Windows Copilot",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.GroupList24,
                QueryState = () => _tweaksService.IsWindowsCopilotDisabled(),
                ApplyAction = () => _tweaksService.ApplyWindowsCopilotTweakAsync(),
                RevertAction = () => _tweaksService.RevertWindowsCopilotTweakAsync()
            });

            // —  WindowsAI
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleWindowsAI,
                Name = "Анализ данных Recall и ИИ",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.PeopleShield24,
                QueryState = () => _tweaksService.IsWindowsAIDisabled(),
                ApplyAction = () => _tweaksService.ApplyWindowsAITweakAsync(),
                RevertAction = () => _tweaksService.RevertWindowsAITweakAsync()
            });

            // —  TailoredExperiences
            _tweakDefinitions.Add(new TweakItemDefinition
            {
                Toggle = ToggleTailoredExperiences,
                Name = "Tailored Experiences",
                Category = "Приватность",
                CategoryIcon = SymbolRegular.MailSettings24,
                QueryState = () => _tweaksService.IsTailoredExperiencesDisabled(),
                ApplyAction = () => _tweaksService.ApplyTailoredExperiencesTweakAsync(),
                RevertAction = () => _tweaksService.RevertTailoredExperiencesTweakAsync()
            });
        }

        // Плавное переключение вида с анимацией исчезновения/проявления
        private async Task SwitchViewAsync(FrameworkElement fromView, FrameworkElement toView)
        {
            // Both durations must match the Task.Delay below, because the view swap is timed by
            // that delay rather than by the animation's Completed event.
            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(150));
            var fadeIn = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(150));

            // Starts the fade-out. Without a FillBehavior change the animation holds Opacity at 0
            // after it ends.
            fromView.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            
            // Change this together with the 150 ms animations. A shorter delay collapses the old
            // view mid-fade, and a longer one leaves a blank pause.
            await Task.Delay(150);
            
            fromView.Visibility = Visibility.Collapsed;
            // The local value sets the element to transparent before it becomes visible. The
            // fade-in's explicit From of 0 then starts it at 0 even if an earlier animation is
            // still holding its opacity.
            toView.Opacity = 0;
            toView.Visibility = Visibility.Visible;
            // The method returns right after starting this animation, so an awaiting caller
            // continues about 150 ms in, while the new view is still fading in.
            toView.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }
    }
}
