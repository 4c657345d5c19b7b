using System;
using QuaneTia.Aspects;

namespace QuaneTia.Uss.AdConnectorSetupTool.WcfInterface
{
    public sealed partial class WcfAdConnectorCommunication
    {
        /// <summary>
        /// Returns the call's answer; when the pipe call fails, the channel is registered anew and
        /// ConnectionErrorMsg is returned, so the console shows it.
        /// </summary>
        private string HandleError(Func<string> call)
        {
            try
            {
                return call();
            }
            catch (Exception ex)
            {
                Trace.Error(ex.Message);
                RegisterChannel();
                return ConnectionErrorMsg;
            }
        }
    }
}
