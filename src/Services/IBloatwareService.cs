using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxtaTia.Models;

namespace IxtaTia.Services
{
    public interface IBloatwareService
    {
        /// <summary>Liste alle in den Zusatz-Apps katalogisierten installierbaren Pakete auf</summary>
        Task<List<BloatwareAppInfo>> GetInstalledBloatwareAppsAsync();
        
        /// <summary>Deinstalliert ein einzelnes Bloatware-Paket silent für den Benutzer oder das System</summary>
        Task<bool> UninstallSingleAppAsync(BloatwareAppInfo app, bool removeProvisioned);
        
        /// <summary>Führt den mehrstufigen Deinstallationsvorgang aus und sendet Fortschrittsmeldungen</summary>
        Task<BloatwareUninstallResult> UninstallAppsAsync(IEnumerable<BloatwareAppInfo> apps, bool removeProvisioned, IProgress<BloatwareProgressUpdate>? progress = null);
    }
}
