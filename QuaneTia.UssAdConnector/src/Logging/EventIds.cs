namespace QuaneTia.Uss.AdConnector.Logging
{
    /// <inheritdoc />
    public enum EventId
    {
        /// <summary>
        /// Signal sync is starting, information includes host address and interval.
        /// </summary>
        SyncStart = 1001,

        /// <summary>
        /// Signal to connector that all updates were sent without issue, will not
        /// be logged until syncing rest api is in place.
        /// </summary>
        SuccessfulFullSync = 1020,

        /// <summary>
        /// Signal to connector that sync happened without issue but no updated
        /// found.
        /// </summary>
        SuccessfulSyncNoChange = 1021,

        /// <summary>
        /// The ids skip 1022 and 1024, so a value's number does not follow from its position in the
        /// list.
        /// </summary>
        SuccessfulIncrementalSyncChangedObjects = 1023,

        FetchingNewSetting = 1025,

        /// <summary>
        /// Failures during collection and during forward get separate ids, 1026 and 1027, so the
        /// two can be told apart.
        /// </summary>
        FailedSyncDuringCollection = 1026,

        FailedSyncDuringForward = 1027,

        /// <summary>
        /// Domain init success and failure sit next to each other, 1028 and 1029.
        /// </summary>
        DomainInitSuccess = 1028,

        DomainInitFailure = 1029,

        /// <summary>
        /// Warning that no accounts were found after full sync.
        /// </summary>
        NoAccountsWarning = 1030,

        /// <summary>
        /// Signal that a ldap connection issue came up
        /// </summary>
        InvalidCredentials = 1031,

        /// <summary>
        /// Signal that a ldap attr validation issue came up
        /// </summary>
        AttrValidationWarning = 1032,

        /// <summary>
        /// Signal that sync lock is taken by another connector
        /// </summary>
        LockIsTakenAlreadyInfo = 1033,

        /// <summary>
        /// Fatal and update events use 1050 and above, apart from the 1001 to 1033 sync range.
        /// </summary>
        FatalError = 1050,

        /// <summary>
        /// Signal to push general connector updates
        /// </summary>
        UpdateFailed = 1051,
        
        /// <summary>
        /// Signal to push general connector updates
        /// </summary>
        UpdateInformation = 1052
    }

    /// <inheritdoc />
    public enum EventLogEntryType
    {
        /// <summary>
        /// Fields to log: Type, EventId, Message
        /// </summary>
        Error = System.Diagnostics.EventLogEntryType.Error,

        /// <summary>
        /// Fields to log: Type, EventId, Message
        /// </summary>
        Warning = System.Diagnostics.EventLogEntryType.Warning,

        /// <summary>
        /// Fields to log: Type, EventId, Message
        /// </summary>
        Information = System.Diagnostics.EventLogEntryType.Information
    }
}
