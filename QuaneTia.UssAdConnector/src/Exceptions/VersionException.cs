using QuaneTia.CommonUtils.Exceptions;

namespace QuaneTia.Uss.AdConnector.Exceptions
{
    /// <summary>
    /// The exception that is thrown when incompatible version is found.
    /// </summary>
    public class VersionException : GeneralException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VersionException"/> class.
        /// </summary>
        /// <param name="message">Exception's message</param>
        public VersionException(string message) : base(message)
        {
        }
    }
}
