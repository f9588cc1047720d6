using System.Collections.Generic;
using System.Threading.Tasks;
using IxtaTia.Models;

namespace IxtaTia.Services
{
    /// <summary>
    /// Toggling only enables or disables an entry, while DeleteEntryAsync removes it entirely. Both
    /// report success as a bool. OpenFileLocation runs synchronously.
    /// </summary>
    public interface IStartupService
    {
        /// <summary>
        /// Возвращает все записи автозагрузки
        /// </summary>
        Task<List<StartupEntry>> GetStartupEntriesAsync();
        
        /// <summary>
        /// Включает или отключает запись автозагрузки
        /// </summary>
        Task<bool> ToggleEntryAsync(StartupEntry entry, bool enable);
        
        /// <summary>
        /// Полностью удаляет запись автозагрузки
        /// </summary>
        Task<bool> DeleteEntryAsync(StartupEntry entry);
        
        /// <summary>
        /// Открывает расположение exe-файла в Проводнике
        /// </summary>
        void OpenFileLocation(StartupEntry entry);
    }
}
