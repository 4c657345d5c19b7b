/*
 * Helpers over FullSyncReason: whether a reason calls for a full sync, and the readable name each
 * reason has in the event log.
 */
using System;

namespace QuaneTia.Uss.AdConnector
{
    public static class FullSyncReasonExtender
    {
        public static bool IsFullSyncRequired(FullSyncReason reason)
        {
            // Every reason other than None, ServiceStart included, means a full sync is needed.
            return reason != FullSyncReason.None;
        }

        /// <summary>
        /// The reason's words for the event log.
        /// </summary>
        public static string DisplayName(this FullSyncReason reason)
        {
            // Each enum member needs its own case; a member added without one, or a value cast
            // from an unlisted number, reaches default and throws.
            switch (reason)
            {
                case FullSyncReason.None:
                    return "None";
                case FullSyncReason.GC:
                    return "Global Catalog";
                case FullSyncReason.ServiceStart:
                    return "Service start";
                case FullSyncReason.DomainChange:
                    return "Domain change";
                case FullSyncReason.DcChange:
                    return "Domain controller change";
                case FullSyncReason.InvocationIdChange:
                    return "Invocation ID change";
                case FullSyncReason.UnexpectedUSN:
                    return "Unexpected USN";
                case FullSyncReason.OUChange:
                    return "OU change";
                case FullSyncReason.PreviousSyncError:
                    return "Previous sync error";
                case FullSyncReason.PreviousSyncTimeout:
                    return "Previous sync timeout";
                default:
                    // The caller gets this exception instead of a name.
                    throw new ArgumentException("Unknown full sync reason detected!");
            }
        }
    }
}
