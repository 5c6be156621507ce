using System.Diagnostics.CodeAnalysis;

namespace MercuryRtApiSdk
{
    /// <summary>
    /// Two-valued notifications like OK and ERROR are known as identifiers.
    /// Server responses that are more complex than simple two-valued notifications, such as numerical or list output, are known as messages.
    /// </summary>
    public static class ApiNotificationIdentifiers
    {
        /// <summary>
        /// Only an exact match of this value makes AwaitNotificationMessage return true; the other
        /// polled identifiers end the wait with false.
        /// </summary>
        public const string OkNotification = "OK";
        /// <summary>
        /// Excluded from the polled set, so it never ends a command wait; OnMessageReceived handles
        /// it only while a stop is expected.
        /// </summary>
        public const string StoppedNotification = "STOPPED";
        public const string ErrorNotification = "ERROR";
        public const string InvalidNotification = "INVALID";
        public const string UnknownNotification = "UNKNOWN";

        // Notifications that can be returned as the result of polling the server status.
        // This does not include notifications that are associated with certain special actions such as STOPPED.
        public static readonly string[] AllPolledNotifications =
        {
            OkNotification,
            ErrorNotification,
            InvalidNotification,
            UnknownNotification
        };
    }
}
