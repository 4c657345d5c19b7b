namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Reason why a full sync is done
    /// </summary>
    public enum FullSyncReason
    {
        /// <summary>
        /// None is zero, so an unset or default value means no full sync reason.
        /// </summary>
        None = 0,
        GC = 1,
        ServiceStart = 2,
        DomainChange = 3,
        DcChange = 4,
        InvocationIdChange = 5,
        UnexpectedUSN = 6,
        OUChange = 7,
        PreviousSyncError = 8,
        PreviousSyncTimeout = 9
    }
}
