using System.Collections.Generic;
using System.Threading.Tasks;
using IxtaTia.Models;

namespace IxtaTia.Services
{
    public interface IStartupService
    {
        /// <summary>
        /// Holt alle Autostart-Programme
        /// </summary>
        Task<List<StartupEntry>> GetStartupEntriesAsync();
        
        /// <summary>
        /// Schaltet ein Autostart-Programm an oder aus
        /// </summary>
        Task<bool> ToggleEntryAsync(StartupEntry entry, bool enable);
        
        /// <summary>
        /// Löscht einen Autostart-Eintrag vollständig
        /// </summary>
        Task<bool> DeleteEntryAsync(StartupEntry entry);
        
        /// <summary>
        /// Öffnet den Speicherort der Exe im Explorer
        /// </summary>
        void OpenFileLocation(StartupEntry entry);
    }
}
