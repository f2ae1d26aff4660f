using System;

namespace Torritix.Services.SupportAssist.Persistence.Helpers
{
    public static class ExtensionUtility
    {
        /// <summary>
        /// The local time of a Unix timestamp in seconds.
        /// </summary>
        public static DateTime ConvertToSystemDateTimeFromUnixTimeStamp(long seconds)
        {
            // The result has Kind Local. Seconds outside DateTimeOffset's range throw
            // ArgumentOutOfRangeException.
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }
    }
}
