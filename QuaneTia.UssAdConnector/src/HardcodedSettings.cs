/*
 * Compile-time constants giving the connector's API base address, its update configuration address
 * and the interval between update checks.
 */
namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Fixed service addresses and intervals
    /// </summary>
    public static class HardcodedSettings
    {
        public const string USS_CONNECTOR_API_URL = "https://connector-api.example/";
        public const string USS_CONNECTOR_UPDATE_URL = "https://updates.example/adconnect/config.xml";
        public const int USS_CONNECTOR_UPDATE_INTERVAL_HOURS = 1;
    }
}
