using NLog;

namespace QuaneTia.Aspects
{
    /// <summary>
    /// Hands out the product's NLog loggers; a null name gives the product logger.
    /// </summary>
    public static class QuanetiaLogger
    {
        private const string ProductLoggerName = "QuaneTia";

        public static ILogger GetLogger(string name)
        {
            return LogManager.GetLogger(string.IsNullOrEmpty(name) ? ProductLoggerName : name);
        }
    }
}
