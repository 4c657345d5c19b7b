namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Provides an identifier of the current machine
    /// </summary>
    public interface IMachineIdentifier
    {
        /// <summary>
        /// Gets the machine fingerprint
        /// </summary>
        string GetFingerprint();
    }
}
