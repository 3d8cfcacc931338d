/*
 * Shared notification constants; Urit5160ConfigValidator enforces the polling bounds.
 */
namespace Urit5160.Notifications
{
    internal static class Urit5160NotificationConstants
    {
        public const string TablePrefix = "urit5160";

        public const int MinNotificationsPollingIntervalSeconds = 15;

        public const int MaxNotificationsPollingIntervalSeconds = 3600;
    }
}
