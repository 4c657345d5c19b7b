/*
 * Defines shared enumerations: directory protocol and type, authentication client kinds, IP
 * source, dispatch channels and dispatcher kinds, message kinds, notification types and queue item
 * states.
 */
using System;
using System.Reflection;

namespace QuaneTia.CommonUtils.Enum
{
    public enum AdProtocol
    {
        LDAP,
        GC
    }

    [Obfuscation(Exclude = true, StripAfterObfuscation = true)]
    public enum AuthenticationClientType
    {
        ADFS,
        CWI,
        RADIUS,
        ISAPI,
        TMG,
        CP,
        Obsolete_GINA,
        PasswordReset,
        CustomApi,
        SecureDeviceProvisioning,
        SelfService
    }

    public enum IpSourceType { None, Ip, Header }

    [Obfuscation(Exclude = true)]
    public enum DispatchType
    {
        Other, // Should not be used - internal only.
        SMS,
        VoiceCall,
        PushText,
        IM,
        Email,
    }

    [Obfuscation(Exclude = true)]
    public enum DispatcherType : byte
    {
        /// <summary>
        /// Byte-backed: Modem is 0, EmailConnector is 1, and DispatchConnector is pinned to 255,
        /// the byte maximum.
        /// </summary>
        Modem,
        EmailConnector,
        DispatchConnector = 0xFF
    }

    public enum MessageKind
    {
        /// <summary>
        /// Numbering starts at 1, so default(MessageKind), which is 0, matches no named member.
        /// </summary>
        Notification = 1,
        Passcode = 2
    }

    [Obfuscation(Exclude = true)]
    public enum DirectoryType
    {
        AD,
        GeneralLdap,
    }

    [Obfuscation(Exclude = true, StripAfterObfuscation = true)]
    public enum NotificationType
    {
        /// <summary>
        /// None is 0, so an unset NotificationType reads as None.
        /// </summary>
        None = 0,
        PasswordPreExpiration = 1,
        PasswordExpiration = 2,
        DbLockout = 3,
        AdLockout = 4,
        WelcomeMessage = 5,
        ReminderMessage = 6,
        EventLog = 7,
        PrsAlert = 8
    }

    [Obfuscation(Exclude = true, Feature = "renaming", StripAfterObfuscation = true)]
    public enum QueueItemStatus
    {
        /// <summary>
        /// Explicit values keep each state's number fixed even if the members are reordered.
        /// </summary>
        None = 0, Queued = 1, Sending = 2, Sent = 3, ErrorQueued = 4, Skipped = 5, Unknown = 6
    }
}
