/*
 * Builds display names for dispatcher types, lower-cased when asked. Modem, email connector and
 * dispatch connector are the only types handled, and any other value throws.
 */
using System;

namespace QuaneTia.CommonUtils.Enum
{
    public static class DispatcherTypeExtender
    {
        private const string Modem = "Modem";
        private const string ModemGroup = "Modem group";
        private const string EmailConnector = "Email connector";
        private const string DispatchConnector = "Dispatch connector";

        public static string DisplayName(this DispatcherType dispatcherType, bool lowerCase = false, bool isModem = false)
        {
            switch (dispatcherType)
            {
                case DispatcherType.Modem:
                    // The Modem type is shown as either a single modem or a modem group, depending
                    // on isModem; with lowerCase true and isModem false the result is "modem
                    // group".
                    var name = isModem ? Modem : ModemGroup;
                    return lowerCase ? name.ToLower() : name;
                case DispatcherType.EmailConnector:
                    return lowerCase ? EmailConnector.ToLower() : EmailConnector;
                case DispatcherType.DispatchConnector:
                    return lowerCase ? DispatchConnector.ToLower() : DispatchConnector;
                default:
                    throw new Exception("Unknown dispatcher type detected!");
            }
        }
    }
}
