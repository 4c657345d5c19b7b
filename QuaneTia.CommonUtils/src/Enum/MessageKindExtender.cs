/*
 * Gives display names for the two message kinds it knows, Notification and Passcode, and throws
 * NotImplementedException for any other; being internal, it can be called only from this assembly.
 */
using System;

namespace QuaneTia.CommonUtils.Enum
{
    internal static class MessageKindExtender
    {
        /// <summary>
        /// Returns display name of MessageKind
        /// </summary>
        internal static string DisplayName(this MessageKind messageKind)
        {
            switch (messageKind)
            {
                case MessageKind.Notification:
                    return "Notification message";
                case MessageKind.Passcode:
                    return "Passcode message";
                default:
                    throw new NotImplementedException("The enum DisplayName is not impemented");
            }
        }
    }
}
