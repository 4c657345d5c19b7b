/*
 * Maps the eight listed notification types to display names. Unlike the extenders that throw on
 * unknown values, any unlisted value here returns "Unknown", so this method never throws for an
 * unexpected value.
 */
using System;

namespace QuaneTia.CommonUtils.Enum
{
    public static class NotificationTypeHelper
    {
        public static string DisplayName(this NotificationType notificationType)
        {
            switch (notificationType)
            {
                case NotificationType.PasswordPreExpiration:
                    return "Password pre-expiration notification";
                case NotificationType.PasswordExpiration:
                    return "Password expiration notification";
                case NotificationType.DbLockout:
                    return "SMS PASSCODE Lockout notification";
                case NotificationType.AdLockout:
                    return "AD Lockout notification";
                case NotificationType.WelcomeMessage:
                    return "Self-service welcome notification";
                case NotificationType.ReminderMessage:
                    return "Self-service reminder notification";
                case NotificationType.EventLog:
                    return "Event Log";
                case NotificationType.PrsAlert:
                    return "Password Reset Website alert";
                default:
                    // Values outside the eight cases, including integers cast to the enum, land
                    // here.
                    return "Unknown";
            }
        }
    }
}
