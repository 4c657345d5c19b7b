namespace QuaneTia.Uss.AdConnector.Logging
{
    /// <summary>
    /// There is one method per severity, matching the Information, Warning and Error entry types.
    /// </summary>
    public interface IEventLog
    {
        void WriteInformation(EventId eventId, string message);

        void WriteWarning(EventId eventId, string message);

        /// <summary>
        /// Log general messages, which don't have a dedicated Message
        /// </summary>
        void WriteError(EventId eventId, string message);
    }
}
