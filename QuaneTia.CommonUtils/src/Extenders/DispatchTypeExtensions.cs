/*
 * Gives display names for dispatch types, lower-cased on request. Unlisted values map to "Unknown"
 * or "unknown" rather than throwing.
 */
using QuaneTia.CommonUtils.Enum;

namespace QuaneTia.CommonUtils.Extenders
{
    public static class DispatchTypeExtensions
    {
        public static string DisplayName(this DispatchType type, bool lowerCase = false)
        {
            switch (type)
            {
                case DispatchType.Other:
                    return lowerCase ? "other" : "Other";

                case DispatchType.SMS:
                    // SMS is returned in capitals whatever lowerCase says.
                    return "SMS";

                case DispatchType.VoiceCall:
                    return lowerCase ? "voice call" : "Voice call";

                case DispatchType.PushText:
                    return lowerCase ? "push message" : "Push message";

                case DispatchType.IM:
                    return lowerCase ? "instant message" : "Instant message";

                case DispatchType.Email:
                    return lowerCase ? "email" : "Email";

                default:
                    return lowerCase ? "unknown" : "Unknown";
            }
        }
    }
}
