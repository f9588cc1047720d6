/*
 * Names four update-check outcomes, keeping a missing connection apart from other errors.
 */
using System.Net.Http;
using System.Text.Json;

namespace IxtaTia.Services
{
    public enum UpdateCheckStatus
    {
        UpdateAvailable,
        UpToDate,
        NoConnection,
        Error
    }
}
