/*
 * Returns each QueueItemStatus name spelled exactly as its enum member, including "ErrorQueued"
 * with no space; a value outside the seven listed throws.
 */
using System;

namespace QuaneTia.CommonUtils.Enum
{
    public static class QueueItemStatusExtender
    {
        public static string DisplayName(this QueueItemStatus status)
        {
            switch (status)
            {
                case QueueItemStatus.None:
                    return "None";
                case QueueItemStatus.ErrorQueued:
                    return "ErrorQueued";
                case QueueItemStatus.Queued:
                    return "Queued";
                case QueueItemStatus.Sending:
                    return "Sending";
                case QueueItemStatus.Sent:
                    return "Sent";
                case QueueItemStatus.Skipped:
                    return "Skipped";
                case QueueItemStatus.Unknown:
                    return "Unknown";
                // Integers cast to the enum that match no member reach this branch.
                default:
                    throw new Exception("Unknown QueueItemStatus detected!");
            }
        }
    }
}
