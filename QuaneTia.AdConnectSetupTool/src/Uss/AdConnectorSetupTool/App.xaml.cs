using System.Windows;

namespace QuaneTia.Uss.AdConnectorSetupTool
{
    /// <summary>
    /// The AD Connect Setup Tool; it starts with the main window.
    /// </summary>
    public partial class App : Application
    {
    }
}
