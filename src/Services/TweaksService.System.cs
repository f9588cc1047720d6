using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;
using IxtaTia.Helpers;

namespace IxtaTia.Services
{
    /// <summary>
    /// Системные твики (первая половина страницы Твиков), сетевые твики страницы «Сеть» и точка восстановления.
    /// </summary>
    public partial class TweaksService
    {
        /// <summary>
        /// Значение реестра твика: Value пишет Apply, Default пишет Revert (null — значения нет: Apply/Revert его удаляют).
        /// int пишется как REG_DWORD, string — как REG_SZ.
        /// </summary>
        private readonly record struct RegSetting(RegistryHive Hive, string Key, string Name, object? Value, object? Default);

        /// <summary>
        /// Short hive aliases keep the RegSetting tables on one line each.
        /// </summary>
        private const RegistryHive HKCU = RegistryHive.CurrentUser;
        private const RegistryHive HKLM = RegistryHive.LocalMachine;

        private const string WindowsPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows";
        private const string ContentDeliveryKey = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        private const string SystemPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string MultimediaProfileKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        private const string ControlKey = @"SYSTEM\CurrentControlSet\Control";
        private const string WerSvcKey = @"SYSTEM\CurrentControlSet\Services\WerSvc";
        /// <summary>
        /// A single REG_SZ value here holds many ';'-separated key=value entries. Edits must keep
        /// the entries they do not own.
        /// </summary>
        private const string DirectXUserSettingsKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
        /// <summary>
        /// The adapter GUID subkey is appended to this path to form the Nagle key.
        /// </summary>
        private const string TcpipInterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        /// <summary>
        /// Per-adapter subkeys live directly under this key. Only those starting with Tcpip_ are
        /// used.
        /// </summary>
        private const string NetbtInterfacesKey = @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces";
        /// <summary>
        /// IsWindowedGamesOptimizationApplied compares against this exact text, case-sensitively.
        /// An entry like "swapeffectupgradeenable=1" is replaced on Apply but is not counted as
        /// applied.
        /// </summary>
        private const string SwapEffectUpgradeEntry = "SwapEffectUpgradeEnable=1";
        private const int SvcHostSplitThresholdDefaultKb = 0x380000; // 3 670 016 КБ (3,5 ГБ) — значение Windows по умолчанию
        /// <summary>
        /// Used both as the WMI Description of the point and in the log and result messages.
        /// </summary>
        private const string RestorePointName = "IxtaTia_RestorePoint";

        // Акселерация мыши («Повышенная точность указателя»): по умолчанию 1 / 6 / 10
        private static readonly RegSetting[] MouseAccelerationSettings =
        {
            new(HKCU, @"Control Panel\Mouse", "MouseSpeed", "0", "1"),
            new(HKCU, @"Control Panel\Mouse", "MouseThreshold1", "0", "6"),
            new(HKCU, @"Control Panel\Mouse", "MouseThreshold2", "0", "10")
        };

        // Драйверы через Центр обновления: политика исключения и поиск драйверов (SearchOrderConfig: 1 по умолчанию)
        private static readonly RegSetting[] DriverUpdateSettings =
        {
            new(HKLM, WindowsPolicyKey + @"\WindowsUpdate", "ExcludeWUDriversInQualityUpdate", 1, null),
            new(HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", "SearchOrderConfig", 0, 1)
        };

        // Всплывающие уведомления приложений (ToastEnabled: 1 по умолчанию)
        private static readonly RegSetting[] NotificationsSettings =
        {
            new(HKCU, @"Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", 0, 1)
        };

        // Автообновление приложений Store (политика AutoDownload: 2 — выключено; по умолчанию политики нет)
        private static readonly RegSetting[] StoreAutoUpdateSettings =
        {
            new(HKLM, @"SOFTWARE\Policies\Microsoft\WindowsStore", "AutoDownload", 2, null)
        };

        // Game Bar и запись игр (GameDVR_Enabled: 1 по умолчанию, AppCaptureEnabled и политики по умолчанию нет)
        private static readonly RegSetting[] GameBarSettings =
        {
            new(HKCU, @"System\GameConfigStore", "GameDVR_Enabled", 0, 1),
            new(HKCU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, null),
            new(HKLM, WindowsPolicyKey + @"\GameDVR", "AllowGameDVR", 0, null)
        };

        // Оптимизация доставки: политика DODownloadMode = 0 (только HTTP, без пиринга); по умолчанию политики нет
        private static readonly RegSetting[] DeliveryOptimizationSettings =
        {
            new(HKLM, WindowsPolicyKey + @"\DeliveryOptimization", "DODownloadMode", 0, null)
        };

        // Работа Edge в фоне после закрытия и ускорение запуска (политики; по умолчанию их нет)
        private static readonly RegSetting[] EdgeBackgroundSettings =
        {
            new(HKLM, @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0, null),
            new(HKLM, @"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0, null)
        };

        // OneDrive: политика «Запретить использование OneDrive для хранения файлов» (убирает и из Проводника)
        private static readonly RegSetting[] OneDriveSettings =
        {
            new(HKLM, WindowsPolicyKey + @"\OneDrive", "DisableFileSyncNGSC", 1, null)
        };

        // Кванты планировщика: 0x26 — короткие переменные кванты, усиление активного окна 3:1; по умолчанию 2
        private static readonly RegSetting[] Win32PrioritySeparationSettings =
        {
            new(HKLM, ControlKey + @"\PriorityControl", "Win32PrioritySeparation", 0x26, 2)
        };

        // Время последнего доступа NTFS: 0x80000001 — отключено пользователем; по умолчанию 0x80000002 (управляется системой)
        private static readonly RegSetting[] NtfsLastAccessSettings =
        {
            new(HKLM, ControlKey + @"\FileSystem", "NtfsDisableLastAccessUpdate", unchecked((int)0x80000001), unchecked((int)0x80000002))
        };

        // Облачный поиск (политика AllowCloudSearch = 0; по умолчанию политики нет)
        private static readonly RegSetting[] CloudSearchSettings =
        {
            new(HKLM, WindowsPolicyKey + @"\Windows Search", "AllowCloudSearch", 0, null)
        };

        // Отчеты об ошибках Windows (политика Disabled = 1); служба WerSvc меняется отдельно
        private static readonly RegSetting[] WindowsErrorReportingSettings =
        {
            new(HKLM, WindowsPolicyKey + @"\Windows Error Reporting", "Disabled", 1, null)
        };

        // Уведомления «Безопасности Windows» (политика) и всплывающие уведомления «Безопасность и обслуживание»
        private static readonly RegSetting[] SecurityCenterNotificationsSettings =
        {
            new(HKLM, @"SOFTWARE\Policies\Microsoft\Windows Defender Security Center\Notifications", "DisableNotifications", 1, null),
            new(HKCU, @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\Windows.SystemToast.SecurityAndMaintenance", "Enabled", 0, null)
        };

        // UAC «Никогда не уведомлять»: повышение без запроса и без безопасного рабочего стола (по умолчанию 5 и 1).
        // EnableLUA не трогаем: при EnableLUA = 0 перестают запускаться приложения Store.
        private static readonly RegSetting[] UacSettings =
        {
            new(HKLM, SystemPolicyKey, "ConsentPromptBehaviorAdmin", 0, 5),
            new(HKLM, SystemPolicyKey, "PromptOnSecureDesktop", 0, 1)
        };

        // Автоматическое шифрование устройства (PreventDeviceEncryption; по умолчанию значения нет). Уже зашифрованные диски не расшифровываются.
        private static readonly RegSetting[] BitLockerEncryptionSettings =
        {
            new(HKLM, ControlKey + @"\BitLocker", "PreventDeviceEncryption", 1, null)
        };

        // Удаленный помощник (fAllowToGetHelp: 1 по умолчанию)
        private static readonly RegSetting[] RemoteAssistanceSettings =
        {
            new(HKLM, ControlKey + @"\Remote Assistance", "fAllowToGetHelp", 0, 1)
        };

        // Задержка раскрытия меню, мс (по умолчанию "400")
        private static readonly RegSetting[] MenuShowDelaySettings =
        {
            new(HKCU, @"Control Panel\Desktop", "MenuShowDelay", "0", "400")
        };

        // Веб-поиск в Пуске: политика Windows 11 и параметр Windows 10 (по умолчанию значений нет)
        private static readonly RegSetting[] BingSearchSettings =
        {
            new(HKCU, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1, null),
            new(HKCU, @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0, null)
        };

        // Предложения и автоустановка продвигаемых приложений в Пуске (по умолчанию 1), рекомендации Windows 11 (по умолчанию нет)
        private static readonly RegSetting[] StartAdsSettings =
        {
            new(HKCU, ContentDeliveryKey, "SystemPaneSuggestionsEnabled", 0, 1),
            new(HKCU, ContentDeliveryKey, "SubscribedContent-338388Enabled", 0, 1),
            new(HKCU, ContentDeliveryKey, "SilentInstalledAppsEnabled", 0, 1),
            new(HKCU, ExplorerAdvancedKey, "Start_IrisRecommendations", 0, null)
        };

        // Виджеты Windows 11 и «Новости и интересы» Windows 10 (политики; по умолчанию их нет)
        private static readonly RegSetting[] WidgetsSettings =
        {
            new(HKLM, @"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0, null),
            new(HKLM, WindowsPolicyKey + @"\Windows Feeds", "EnableFeeds", 0, null)
        };

        // Залипание клавиш: "506" — без вызова пятикратным Shift; по умолчанию "510"
        private static readonly RegSetting[] StickyKeysSettings =
        {
            new(HKCU, @"Control Panel\Accessibility\StickyKeys", "Flags", "506", "510")
        };

        // Сеть: NetworkThrottlingIndex 0xFFFFFFFF — без ограничения (по умолчанию 10)
        private static readonly RegSetting[] NetworkThrottlingSettings =
        {
            new(HKLM, MultimediaProfileKey, "NetworkThrottlingIndex", -1, 10)
        };

        // Сеть: резерв ЦП для фоновых задач MMCSS, % (по умолчанию 20; 0 Windows считает за 10)
        private static readonly RegSetting[] SystemResponsivenessSettings =
        {
            new(HKLM, MultimediaProfileKey, "SystemResponsiveness", 10, 20)
        };

        // —  Акселерация мыши

        public bool IsMouseAccelerationDisabled() => IsApplied(MouseAccelerationSettings);
        /// <summary>
        /// Apply and Revert pass the same name, so both results and logs use one label for the
        /// tweak.
        /// </summary>
        public Task<TweakResult> ApplyMouseAccelerationTweakAsync() => SetSettings("Акселерация мыши", MouseAccelerationSettings, true);
        public Task<TweakResult> RevertMouseAccelerationTweakAsync() => SetSettings("Акселерация мыши", MouseAccelerationSettings, false);

        // —  Обновление драйверов

        public bool IsDriverUpdateDisabled() => IsApplied(DriverUpdateSettings);
        public Task<TweakResult> ApplyDriverUpdateTweakAsync() => SetSettings("Обновление драйверов", DriverUpdateSettings, true);
        public Task<TweakResult> RevertDriverUpdateTweakAsync() => SetSettings("Обновление драйверов", DriverUpdateSettings, false);

        // —  Уведомления Windows

        public bool IsNotificationsDisabled() => IsApplied(NotificationsSettings);
        public Task<TweakResult> ApplyNotificationsTweakAsync() => SetSettings("Уведомления Windows", NotificationsSettings, true);
        public Task<TweakResult> RevertNotificationsTweakAsync() => SetSettings("Уведомления Windows", NotificationsSettings, false);

        // —  Автообновление Store

        public bool IsStoreAutoUpdateDisabled() => IsApplied(StoreAutoUpdateSettings);
        public Task<TweakResult> ApplyStoreAutoUpdateTweakAsync() => SetSettings("Автообновление Store", StoreAutoUpdateSettings, true);
        public Task<TweakResult> RevertStoreAutoUpdateTweakAsync() => SetSettings("Автообновление Store", StoreAutoUpdateSettings, false);

        // —  Game Bar и фоновая запись

        public bool IsGameBarDisabled() => IsApplied(GameBarSettings);
        public Task<TweakResult> ApplyGameBarTweakAsync() => SetSettings("Game Bar и фоновая запись", GameBarSettings, true);
        public Task<TweakResult> RevertGameBarTweakAsync() => SetSettings("Game Bar и фоновая запись", GameBarSettings, false);

        // —  Оптимизация доставки

        public bool IsDeliveryOptimizationDisabled() => IsApplied(DeliveryOptimizationSettings);
        public Task<TweakResult> ApplyDeliveryOptimizationTweakAsync() => SetSettings("Оптимизация доставки DoSvc", DeliveryOptimizationSettings, true);
        public Task<TweakResult> RevertDeliveryOptimizationTweakAsync() => SetSettings("Оптимизация доставки DoSvc", DeliveryOptimizationSettings, false);

        // —  Фоновые процессы Edge

        public bool IsEdgeBackgroundDisabled() => IsApplied(EdgeBackgroundSettings);
        public Task<TweakResult> ApplyEdgeBackgroundTweakAsync() => SetSettings("Фоновые процессы Edge", EdgeBackgroundSettings, true);
        public Task<TweakResult> RevertEdgeBackgroundTweakAsync() => SetSettings("Фоновые процессы Edge", EdgeBackgroundSettings, false);

        // —  Интеграция OneDrive

        public bool IsOneDriveDisabled() => IsApplied(OneDriveSettings);
        public Task<TweakResult> ApplyOneDriveTweakAsync() => SetSettings("Интеграция OneDrive", OneDriveSettings, true);
        public Task<TweakResult> RevertOneDriveTweakAsync() => SetSettings("Интеграция OneDrive", OneDriveSettings, false);

        // —  Win32PrioritySeparation

        public bool IsWin32PrioritySeparationOptimized() => IsApplied(Win32PrioritySeparationSettings);
        /// <summary>
        /// The name includes the registry value name so the result shows which value was changed.
        /// </summary>
        public Task<TweakResult> ApplyWin32PrioritySeparationTweakAsync() => SetSettings("Кванты приоритета CPU (Win32PrioritySeparation)", Win32PrioritySeparationSettings, true);
        public Task<TweakResult> RevertWin32PrioritySeparationTweakAsync() => SetSettings("Кванты приоритета CPU (Win32PrioritySeparation)", Win32PrioritySeparationSettings, false);

        // —  SvcHostSplitThresholdInKB: порог не меньше объема ОЗУ — службы группируются в общие svchost.exe

        public bool IsSvcHostSplitThresholdOptimized() =>
            RegistryHelper.GetInt(HKLM, ControlKey, "SvcHostSplitThresholdInKB", SvcHostSplitThresholdDefaultKb) >= InstalledMemoryKb();

        /// <summary>
        /// The threshold is set to exactly the installed RAM, which satisfies the &gt;= check. The
        /// check compares against current RAM, so adding memory later makes it read as not applied.
        /// </summary>
        public Task<TweakResult> ApplySvcHostSplitThresholdTweakAsync() =>
            Task.FromResult(Finish("Группировка процессов svchost.exe", WriteDword(HKLM, ControlKey, "SvcHostSplitThresholdInKB", InstalledMemoryKb())));

        /// <summary>
        /// Revert writes the default 0x380000 explicitly rather than deleting the value.
        /// </summary>
        public Task<TweakResult> RevertSvcHostSplitThresholdTweakAsync() =>
            Task.FromResult(Finish("Группировка процессов svchost.exe", WriteDword(HKLM, ControlKey, "SvcHostSplitThresholdInKB", SvcHostSplitThresholdDefaultKb)));

        /// <summary>
        /// Installed RAM in KB. Example: 16 GiB = 17 179 869 184 bytes / 1024 = 16 777 216 KB.
        /// </summary>
        private static int InstalledMemoryKb() => (int)(MemoryService.Instance.GetMemoryStatus().TotalBytes / 1024);

        // —  NTFS Last Access Time

        public bool IsNtfsLastAccessOptimized() => IsApplied(NtfsLastAccessSettings);
        public Task<TweakResult> ApplyNtfsLastAccessTweakAsync() => SetSettings("Оптимизация NTFS (Last Access Time)", NtfsLastAccessSettings, true);
        public Task<TweakResult> RevertNtfsLastAccessTweakAsync() => SetSettings("Оптимизация NTFS (Last Access Time)", NtfsLastAccessSettings, false);

        // —  Облачный поиск

        public bool IsCloudSearchDisabled() => IsApplied(CloudSearchSettings);
        public Task<TweakResult> ApplyCloudSearchTweakAsync() => SetSettings("Облачный поиск учетной записи", CloudSearchSettings, true);
        public Task<TweakResult> RevertCloudSearchTweakAsync() => SetSettings("Облачный поиск учетной записи", CloudSearchSettings, false);

        // —  Служба отчетов об ошибках (WerSvc: Start 4 — отключена, 3 — вручную по умолчанию)

        public bool IsWindowsErrorReportingDisabled() =>
            IsApplied(WindowsErrorReportingSettings) && RegistryHelper.GetInt(HKLM, WerSvcKey, "Start", 3) == 4;

        public async Task<TweakResult> ApplyWindowsErrorReportingTweakAsync()
        {
            const string name = "Служба отчетов об ошибках (WerSvc)";
            // The policy value is written first. If that fails, the service configuration is left
            // untouched.
            if (!WriteSettings(WindowsErrorReportingSettings, true)) return Finish(name, false);

            var (code, output) = await ConfigureServiceAsync("WerSvc", "disabled");
            // The service is stopped only after its start type was changed, so it cannot simply be
            // started again on demand.
            if (code == 0)
            {
                // Код 1062 — служба уже остановлена
                var (stopCode, _) = await RunCommandAsync("sc.exe", "stop WerSvc");
                // The stop result is only logged. A failed or already-stopped stop does not change
                // the tweak's result.
                if (stopCode == 0) _log.LogInfo("[СЛУЖБА] WerSvc остановлена.");
            }
            // Success depends only on the start-type change.
            return Finish(name, code == 0, CommandReason(code, output));
        }

        public async Task<TweakResult> RevertWindowsErrorReportingTweakAsync()
        {
            const string name = "Служба отчетов об ошибках (WerSvc)";
            if (!WriteSettings(WindowsErrorReportingSettings, false)) return Finish(name, false);

            // Revert sets the start type back to manual but does not start the service.
            var (code, output) = await ConfigureServiceAsync("WerSvc", "demand");
            return Finish(name, code == 0, CommandReason(code, output));
        }

        // —  Оптимизация оконных игр: запись SwapEffectUpgradeEnable=1 в общей строке DirectX (остальные записи сохраняются)

        public bool IsWindowedGamesOptimizationApplied() => GetDirectXEntries().Contains(SwapEffectUpgradeEntry);

        public Task<TweakResult> ApplyWindowedGamesOptimizationTweakAsync()
        {
            var entries = GetDirectXEntries();
            // Any existing SwapEffectUpgradeEnable entry, whatever its value or case, is removed
            // first, so exactly one entry remains and other entries keep their order. Example:
            // "A=1;SwapEffectUpgradeEnable=0" becomes "A=1;SwapEffectUpgradeEnable=1;".
            entries.RemoveAll(e => e.StartsWith("SwapEffectUpgradeEnable=", StringComparison.OrdinalIgnoreCase));
            entries.Add(SwapEffectUpgradeEntry);
            // The joined string always ends with ';'. Reading it back, RemoveEmptyEntries drops
            // the empty piece this trailing ';' produces.
            bool ok = WriteString(HKCU, DirectXUserSettingsKey, "DirectXUserGlobalSettings", string.Join(";", entries) + ";");
            return Task.FromResult(Finish("Оптимизация оконных игр (SwapEffectUpgradeEnable)", ok));
        }

        public Task<TweakResult> RevertWindowedGamesOptimizationTweakAsync()
        {
            // Без записи действует значение Windows по умолчанию
            var entries = GetDirectXEntries();
            entries.RemoveAll(e => e.StartsWith("SwapEffectUpgradeEnable=", StringComparison.OrdinalIgnoreCase));
            // If our entry was the only one, the value is deleted rather than left as an empty
            // string.
            bool ok = entries.Count == 0
                ? RemoveValue(HKCU, DirectXUserSettingsKey, "DirectXUserGlobalSettings")
                : WriteString(HKCU, DirectXUserSettingsKey, "DirectXUserGlobalSettings", string.Join(";", entries) + ";");
            return Task.FromResult(Finish("Оптимизация оконных игр (SwapEffectUpgradeEnable)", ok));
        }

        /// <summary>
        /// A missing value gives an empty list. Entries are trimmed, so " X=1 " matches the same as
        /// "X=1".
        /// </summary>
        private static List<string> GetDirectXEntries() =>
            (RegistryHelper.GetString(HKCU, DirectXUserSettingsKey, "DirectXUserGlobalSettings") ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // —  Уведомления Центра безопасности

        public bool IsSecurityCenterNotificationsDisabled() => IsApplied(SecurityCenterNotificationsSettings);
        public Task<TweakResult> ApplySecurityCenterNotificationsTweakAsync() => SetSettings("Уведомления Центра безопасности", SecurityCenterNotificationsSettings, true);
        public Task<TweakResult> RevertSecurityCenterNotificationsTweakAsync() => SetSettings("Уведомления Центра безопасности", SecurityCenterNotificationsSettings, false);

        // —  UAC

        public bool IsUacDisabled() => IsApplied(UacSettings);
        public Task<TweakResult> ApplyUacTweakAsync() => SetSettings("Контроль учетных записей (UAC)", UacSettings, true);
        public Task<TweakResult> RevertUacTweakAsync() => SetSettings("Контроль учетных записей (UAC)", UacSettings, false);

        // —  Шифрование BitLocker

        public bool IsBitLockerEncryptionDisabled() => IsApplied(BitLockerEncryptionSettings);
        public Task<TweakResult> ApplyBitLockerEncryptionTweakAsync() => SetSettings("Шифрование BitLocker", BitLockerEncryptionSettings, true);
        public Task<TweakResult> RevertBitLockerEncryptionTweakAsync() => SetSettings("Шифрование BitLocker", BitLockerEncryptionSettings, false);

        // —  Удаленный помощник

        public bool IsRemoteAssistanceDisabled() => IsApplied(RemoteAssistanceSettings);
        public Task<TweakResult> ApplyRemoteAssistanceTweakAsync() => SetSettings("Удаленный помощник (Remote Assistance)", RemoteAssistanceSettings, true);
        public Task<TweakResult> RevertRemoteAssistanceTweakAsync() => SetSettings("Удаленный помощник (Remote Assistance)", RemoteAssistanceSettings, false);

        // —  Задержка меню

        public bool IsMenuShowDelayOptimized() => IsApplied(MenuShowDelaySettings);
        public Task<TweakResult> ApplyMenuShowDelayTweakAsync() => SetSettings("Задержка меню (MenuShowDelay)", MenuShowDelaySettings, true);
        public Task<TweakResult> RevertMenuShowDelayTweakAsync() => SetSettings("Задержка меню (MenuShowDelay)", MenuShowDelaySettings, false);

        // —  Веб-поиск Bing

        public bool IsBingSearchDisabled() => IsApplied(BingSearchSettings);
        public Task<TweakResult> ApplyBingSearchTweakAsync() => SetSettings("Веб-поиск Bing в меню Пуск", BingSearchSettings, true);
        public Task<TweakResult> RevertBingSearchTweakAsync() => SetSettings("Веб-поиск Bing в меню Пуск", BingSearchSettings, false);

        // —  Реклама в меню Пуск

        public bool IsStartAdsDisabled() => IsApplied(StartAdsSettings);
        public Task<TweakResult> ApplyStartAdsTweakAsync() => SetSettings("Реклама в меню Пуск", StartAdsSettings, true);
        public Task<TweakResult> RevertStartAdsTweakAsync() => SetSettings("Реклама в меню Пуск", StartAdsSettings, false);

        // —  Виджеты / Новости

        public bool IsWidgetsDisabled() => IsApplied(WidgetsSettings);
        public Task<TweakResult> ApplyWidgetsTweakAsync() => SetSettings("Виджеты Win 11 / Новости", WidgetsSettings, true);
        public Task<TweakResult> RevertWidgetsTweakAsync() => SetSettings("Виджеты Win 11 / Новости", WidgetsSettings, false);

        // —  Залипание клавиш

        public bool IsStickyKeysDisabled() => IsApplied(StickyKeysSettings);
        public Task<TweakResult> ApplyStickyKeysTweakAsync() => SetSettings("Залипание клавиш (Shift)", StickyKeysSettings, true);
        public Task<TweakResult> RevertStickyKeysTweakAsync() => SetSettings("Залипание клавиш (Shift)", StickyKeysSettings, false);

        // ==========================================
        // Сетевые твики (страница «Сеть»)
        // ==========================================

        public bool GetNetworkThrottlingState() => IsApplied(NetworkThrottlingSettings);
        public Task<TweakResult> ApplyNetworkThrottlingTweakAsync() => SetSettings("Network Throttling", NetworkThrottlingSettings, true);
        public Task<TweakResult> RevertNetworkThrottlingTweakAsync() => SetSettings("Network Throttling", NetworkThrottlingSettings, false);

        public bool GetSystemResponsivenessState() => IsApplied(SystemResponsivenessSettings);
        public Task<TweakResult> ApplySystemResponsivenessTweakAsync() => SetSettings("System Responsiveness", SystemResponsivenessSettings, true);
        public Task<TweakResult> RevertSystemResponsivenessTweakAsync() => SetSettings("System Responsiveness", SystemResponsivenessSettings, false);

        // —  Алгоритм Нагла для адаптера (adapterId — GUID интерфейса в фигурных скобках); по умолчанию значений нет

        private static RegSetting[] NagleSettings(string adapterId) => new RegSetting[]
        {
            new(HKLM, $@"{TcpipInterfacesKey}\{adapterId}", "TcpAckFrequency", 1, null),
            new(HKLM, $@"{TcpipInterfacesKey}\{adapterId}", "TCPNoDelay", 1, null)
        };

        /// <summary>
        /// adapterId is inserted into the key path as given, so it must match the Interfaces subkey
        /// name, braces included.
        /// </summary>
        public bool GetNagleAlgorithmState(string adapterId) => IsApplied(NagleSettings(adapterId));
        /// <summary>
        /// Both values are written under the adapter's Tcpip interface key. Revert deletes them
        /// because their Default is null.
        /// </summary>
        public Task<TweakResult> ApplyNagleAlgorithmTweakAsync(string adapterId) => SetSettings("Алгоритм Нагла", NagleSettings(adapterId), true);
        public Task<TweakResult> RevertNagleAlgorithmTweakAsync(string adapterId) => SetSettings("Алгоритм Нагла", NagleSettings(adapterId), false);

        // —  ECN (netsh; вывод локализован, строку ищем по «ECN», значение — disabled/отключено)

        public bool GetEcnCapabilityState()
        {
            // Blocks the calling thread until netsh exits, because the state getter is
            // synchronous.
            var (code, output) = RunCommandAsync("netsh.exe", "int tcp show global").GetAwaiter().GetResult();
            // Splitting on '\n' alone leaves a trailing '\r' on each line; IsDisabledValue trims
            // it away.
            string? line = output.Split('\n').FirstOrDefault(l => l.Contains("ECN", StringComparison.OrdinalIgnoreCase));
            // Takes the text after the last colon as the value. When the line has no colon,
            // LastIndexOf gives -1, the slice starts at 0, and the whole line is tested. A missing
            // ECN line or a non-zero exit code reports the tweak as not applied.
            return code == 0 && line != null && IsDisabledValue(line[(line.LastIndexOf(':') + 1)..]);
        }

        public Task<TweakResult> ApplyEcnCapabilityTweakAsync() => SetTcpGlobalAsync("ECN", "ecncapability=disabled");
        /// <summary>
        /// Revert uses "default" rather than "enabled", handing the value back to the system
        /// default.
        /// </summary>
        public Task<TweakResult> RevertEcnCapabilityTweakAsync() => SetTcpGlobalAsync("ECN", "ecncapability=default");

        // —  RSC: имя строки в netsh переведено без «RSC», поэтому состояние читаем из Get-NetOffloadGlobalSetting (не локализовано)

        public bool GetRscState()
        {
            var (code, output) = RunCommandAsync("powershell.exe", "-NoProfile -NonInteractive -Command \"(Get-NetOffloadGlobalSetting).ReceiveSegmentCoalescing\"").GetAwaiter().GetResult();
            // PowerShell prints the value followed by a newline; IsDisabledValue trims it. A
            // failed command reads as not disabled.
            return code == 0 && IsDisabledValue(output);
        }

        /// <summary>
        /// RSC is changed through netsh but its state is read through PowerShell, so both tools
        /// must be available for the toggle to show correctly.
        /// </summary>
        public Task<TweakResult> ApplyRscTweakAsync() => SetTcpGlobalAsync("RSC", "rsc=disabled");
        public Task<TweakResult> RevertRscTweakAsync() => SetTcpGlobalAsync("RSC", "rsc=default");

        private async Task<TweakResult> SetTcpGlobalAsync(string name, string argument)
        {
            // Success is netsh exit code 0; otherwise CommandReason turns the code and output into
            // the reason.
            var (code, output) = await RunCommandAsync("netsh.exe", $"int tcp set global {argument}");
            return Finish(name, code == 0, CommandReason(code, output));
        }

        /// <summary>
        /// The value is trimmed and lower-cased invariantly; invariant lower-casing also folds
        /// Cyrillic letters.
        /// </summary>
        private static bool IsDisabledValue(string value)
        {
            value = value.Trim().ToLowerInvariant();
            // Prefix matching covers both English and Russian output, so "disabled", "отключено"
            // and "выключен" all count. Any other value, including "default", "enabled" or an
            // empty string, reads as not disabled.
            return value.StartsWith("disabled") || value.StartsWith("отключ") || value.StartsWith("выключ");
        }

        // —  NetBIOS через TCP/IP (NetbiosOptions: 2 — отключен, 0 — по настройке DHCP, по умолчанию) для всех интерфейсов Tcpip_*

        public bool GetNetbiosState()
        {
            var interfaces = GetNetbtInterfaces();
            // Without the Length check, All over an empty list would return true. No NetBT
            // interfaces therefore means not applied. A missing NetbiosOptions is read as 0, the
            // DHCP-controlled default.
            return interfaces.Length > 0 &&
                   interfaces.All(i => RegistryHelper.GetInt(HKLM, $@"{NetbtInterfacesKey}\{i}", "NetbiosOptions", 0) == 2);
        }

        /// <summary>
        /// 2 turns NetBIOS over TCP/IP off on every Tcpip_ interface.
        /// </summary>
        public Task<TweakResult> ApplyNetbiosTweakAsync() => SetNetbiosOptions(2);

        /// <summary>
        /// 0 hands the choice back to the DHCP setting, the Windows default.
        /// </summary>
        public Task<TweakResult> RevertNetbiosTweakAsync() => SetNetbiosOptions(0);

        private Task<TweakResult> SetNetbiosOptions(int value)
        {
            var interfaces = GetNetbtInterfaces();
            // Fails with a reason instead of reporting success when there was nothing to write.
            if (interfaces.Length == 0) return Task.FromResult(Finish("NetBIOS", false, "интерфейсы NetBT не найдены"));

            // All stops at the first failed write, so interfaces after it keep their old
            // NetbiosOptions.
            bool ok = interfaces.All(i => WriteDword(HKLM, $@"{NetbtInterfacesKey}\{i}", "NetbiosOptions", value));
            return Task.FromResult(Finish("NetBIOS", ok));
        }

        private static string[] GetNetbtInterfaces()
        {
            using var key = RegistryHelper.OpenSubKey(HKLM, NetbtInterfacesKey);
            // A missing NetBT key gives an empty array rather than null. Only Tcpip_* subkeys are
            // per-adapter entries.
            return key?.GetSubKeyNames().Where(n => n.StartsWith("Tcpip_", StringComparison.OrdinalIgnoreCase)).ToArray() ?? Array.Empty<string>();
        }

        // —  Обслуживание сети

        public async Task<TweakResult> FlushDnsAsync()
        {
            // Success is ipconfig exit code 0. The reason for a failure comes from CommandReason.
            var (code, output) = await RunCommandAsync("ipconfig.exe", "/flushdns");
            return Finish("Очистка кэша DNS", code == 0, CommandReason(code, output));
        }

        public async Task<TweakResult> ResetNetworkStackAsync()
        {
            var failures = new List<string>();
            // Every command runs even if an earlier one fails. Each failure is collected with its
            // command line and reason.
            foreach (var (file, args) in new[]
            {
                ("netsh.exe", "winsock reset"),
                ("netsh.exe", "int ip reset"),
                ("arp.exe", "-d *"),
                ("nbtstat.exe", "-R"),
                ("ipconfig.exe", "/flushdns")
            })
            {
                var (code, output) = await RunCommandAsync(file, args);
                if (code != 0) failures.Add($"{file} {args} — {CommandReason(code, output)}");
            }

            // Success is reported only if all five commands returned 0. Any failure produces one
            // error that lists every failed command.
            if (failures.Count == 0)
            {
                const string message = "Сброшены Winsock, TCP/IP, таблица ARP, кэш NetBIOS и DNS. Перезагрузите компьютер, чтобы завершить сброс.";
                _log.LogSuccess($"[Сеть] {message}");
                return Ok(message);
            }

            string error = "Сброс сетевого стека выполнен не полностью:\n" + string.Join("\n", failures);
            _log.LogError($"[Сеть] {error}");
            return Fail(error);
        }

        // ==========================================
        // Точка восстановления (WMI SystemRestore)
        // ==========================================

        public Task<TweakResult> CreateRestorePointAsync() => Task.Run(() =>
        {
            // The whole body runs inside Task.Run, so the blocking WMI query and method call stay
            // off the caller's thread.
            _log.LogInfo($"[Точка восстановления] Создание «{RestorePointName}»...");
            try
            {
                // The highest sequence number is read before the call. This lets a point that
                // Windows skipped (it still returns 0) be told apart from a new one. With no
                // points yet, the baseline is 0.
                uint lastBefore = GetLastRestorePointSequence();

                using var systemRestore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
                using var inParams = systemRestore.GetMethodParameters("CreateRestorePoint");
                inParams["Description"] = RestorePointName;
                inParams["RestorePointType"] = 12; // MODIFY_SETTINGS
                inParams["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
                using var outParams = systemRestore.InvokeMethod("CreateRestorePoint", inParams, null);
                uint code = Convert.ToUInt32(outParams["ReturnValue"]);

                if (code == 1058) // ERROR_SERVICE_DISABLED
                    return RestorePointFail("Защита системы отключена. Включите ее для системного диска: «Свойства системы» → «Защита системы».");
                if (code != 0)
                    return RestorePointFail($"SystemRestore.CreateRestorePoint вернул код {code}.");

                // Windows возвращает 0, но молча пропускает точку, если с прошлой не прошло 24 часа (SystemRestorePointCreationFrequency)
                if (GetLastRestorePointSequence() <= lastBefore)
                    return RestorePointFail("Windows не создала новую точку: с момента последней прошло меньше 24 часов (ограничение частоты создания точек). Последняя точка доступна для отката.");

                string message = $"Точка восстановления «{RestorePointName}» создана.";
                _log.LogSuccess($"[Точка восстановления] {message}");
                return Ok(message);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is ManagementException { ErrorCode: ManagementStatus.AccessDenied })
            {
                // Access denial can come either as UnauthorizedAccessException or as a
                // ManagementException with AccessDenied. Both get the administrator hint, and
                // every other exception falls through to the generic WMI message.
                return RestorePointFail("Нет прав на создание точки восстановления: запустите программу от имени администратора.");
            }
            catch (Exception ex)
            {
                return RestorePointFail($"Ошибка WMI: {ex.Message}");
            }
        });

        private TweakResult RestorePointFail(string message)
        {
            // Every restore-point failure goes through here, so each one is logged as an error
            // before it is returned.
            _log.LogError($"[Точка восстановления] {message}");
            return Fail(message);
        }

        private static uint GetLastRestorePointSequence()
        {
            uint last = 0;
            using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber FROM SystemRestore");
            using var points = searcher.Get();
            foreach (ManagementBaseObject point in points)
            {
                // Each WMI object is disposed as soon as its sequence number has been read. The
                // result is the maximum, not the last one enumerated, so the enumeration order
                // does not matter.
                using (point) last = Math.Max(last, Convert.ToUInt32(point["SequenceNumber"]));
            }
            return last;
        }

        // —  Вспомогательные

        /// <summary>
        /// Твик включен, если все значения Apply на месте (отсутствующее значение — состояние Windows по умолчанию).
        /// </summary>
        private static bool IsApplied(RegSetting[] settings) =>
            settings.All(s => RegistryHelper.GetValue(s.Hive, s.Key, s.Name)?.ToString() == s.Value?.ToString());

        /// <summary>
        /// All stops at the first failed write. Settings before it stay written and the rest are
        /// not touched, so a partial failure can leave a tweak half applied. A null target deletes
        /// the value. An int is written as REG_DWORD: -1 has the same 32 bits as 0xFFFFFFFF, and
        /// the unchecked NTFS constants are 0x80000001 and 0x80000002. Any other object is written
        /// as REG_SZ through ToString.
        /// </summary>
        private bool WriteSettings(RegSetting[] settings, bool apply) =>
            settings.All(s => (apply ? s.Value : s.Default) switch
            {
                null => RemoveValue(s.Hive, s.Key, s.Name),
                int dword => WriteDword(s.Hive, s.Key, s.Name, dword),
                var text => WriteString(s.Hive, s.Key, s.Name, text.ToString()!)
            });

        /// <summary>
        /// Registry writes run synchronously; the Task only matches the async signature shared with
        /// command-based tweaks.
        /// </summary>
        private Task<TweakResult> SetSettings(string name, RegSetting[] settings, bool apply) =>
            Task.FromResult(Finish(name, WriteSettings(settings, apply)));
    }
}
