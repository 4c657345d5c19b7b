namespace QuaneTia.Uss.ConnectorCommon
{
    /// <summary>
    /// The status texts the connector sends to USS with a failure status.
    /// </summary>
    public static class StatusText
    {
        public static string GetFailureStatusText(string reason)
        {
            return "Failure: " + reason;
        }

        public static string GetInternalErrorStatusText(string stage, string message)
        {
            return string.Format("Failure: Internal error during {0}: {1}", stage, message);
        }
    }
}
