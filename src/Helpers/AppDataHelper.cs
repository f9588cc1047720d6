/*
 * Resolves a file name to a path inside an "IxtaTia" folder under the per-user local application
 * data folder, creating that folder first if needed so callers can write immediately.
 */
using System;
using System.IO;

namespace IxtaTia.Helpers
{
    /// <summary>
    /// Файлы настроек и журнала приложения в %LocalAppData%\IxtaTia.
    /// </summary>
    public static class AppDataHelper
    {
        public static string GetFilePath(string fileName)
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxtaTia");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return Path.Combine(folder, fileName);
        }
    }
}
