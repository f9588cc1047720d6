/*
 * Lists the eight cleanup targets, with fixed integer values from 0 to 7.
 */
namespace IxtaTia.Services
{
    public enum CleanerCategoryType
    {
        UserTemp = 0,
        SystemTemp = 1,
        WindowsUpdateCache = 2,
        RecycleBin = 3,
        CrashDumpsAndLogs = 4,
        DirectXShaderCache = 5,
        ThumbnailCache = 6,
        GameLaunchersCache = 7
    }
}
