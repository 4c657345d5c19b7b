using System;

namespace QuaneTia.Aspects
{
    /// <summary>
    /// The product parts that trace entries and registry keys are named after.
    /// </summary>
    public enum Component
    {
        AdConnect,
        AdConnector
    }

    public static class ComponentExtender
    {
        /// <summary>
        /// Returns display name of the component
        /// </summary>
        public static string DisplayName(this Component component)
        {
            switch (component)
            {
                case Component.AdConnect:
                    return "AD Connect";
                case Component.AdConnector:
                    return "AD Connector";
                default:
                    throw new ArgumentException("Unknown component detected!");
            }
        }
    }
}
