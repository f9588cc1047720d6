using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxtaTia.Models;

namespace IxtaTia.Services
{
    /// <summary>
    /// Contract for listing and removing packages. removeProvisioned switches removal from the
    /// current user to the whole system. Single removals return a bool; batch removals return an
    /// aggregate result.
    /// </summary>
    public interface IBloatwareService
    {
        /// <summary>Возвращает установленные приложения из каталога и прочие найденные пакеты</summary>
        Task<List<BloatwareAppInfo>> GetInstalledBloatwareAppsAsync();
        
        /// <summary>Тихо удаляет один пакет для пользователя или для всей системы</summary>
        Task<bool> UninstallSingleAppAsync(BloatwareAppInfo app, bool removeProvisioned);
        
        /// <summary>Пошагово удаляет приложения и сообщает о ходе удаления</summary>
        Task<BloatwareUninstallResult> UninstallAppsAsync(IEnumerable<BloatwareAppInfo> apps, bool removeProvisioned, IProgress<BloatwareProgressUpdate>? progress = null);
    }
}
