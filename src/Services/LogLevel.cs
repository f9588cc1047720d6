/*
 * Defines four log severity levels: Info, Success, Warning and Error.
 */
using System.Collections.Concurrent;

namespace IxtaTia.Services
{
    public enum LogLevel
    {
        Info,
        Success,
        Warning,
        Error
    }
}
