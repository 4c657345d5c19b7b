/*
 * Holds the process-wide Unity container. This is either one installed through SetCurrentContainer
 * or, when none is set, a default container built on the first request with the real service
 * types. The default is cached in the same field, so later calls reuse it until
 * SetCurrentContainer replaces it.
 */
using QuaneTia.AdConnector;
using QuaneTia.Uss.AdConnectorSetupTool.Model;
using QuaneTia.Uss.AdConnectorSetupTool.Services;
using QuaneTia.Uss.ConnectorCommon.Wcf;
using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
using QuaneTia.Uss.AdConnectorSetupTool.WcfInterface;
using Unity;
using Unity.Injection;

namespace QuaneTia.Uss.AdConnectorSetupTool.Unity
{
  /// <summary>
  /// Specifies the Unity configuration for the main container.
  /// </summary>
  public static class UnityConfig
  {
    private static IUnityContainer _container;

    internal static void SetCurrentContainer(IUnityContainer container)
    {
      _container = container;
    }

    /// <summary>
    /// Provides access to the configured Unity container.
    /// </summary>
    /// <returns>The configured Unity container.</returns>
    public static IUnityContainer GetCurrentContainer()
    {
      // The default container is built only when no container has been set yet.
      return _container ?? GetUnityContainer();
    }

    static IUnityContainer GetUnityContainer()
    {
      _container = new UnityContainer();

      // For each resolve, the factory first resolves ISettings (InstanceSettings below) and passes
      // it to the storage constructor.
      _container.RegisterType
      <IUssAccountStorage>
      (
        new InjectionFactory
        (
          c => new UssAccountStorage( c.Resolve<ISettings>() )
        )
      );

      _container.RegisterType<IDialogService, DialogService>();

      _container.RegisterType<IWcfWrapperClient, WcfWrapperClient>();

      // This is a named registration. InjectionConstructor selects the constructor that takes one
      // WcfWrapperClient, and Unity resolves that concrete type for it.
      _container.RegisterType
      <IAdConnectorCommunication, WcfAdConnectorCommunication>
      (
        "WcfAdConnectorCommunication",
        new InjectionConstructor( typeof( WcfWrapperClient ) )
      );

      _container.RegisterType<ISettings, InstanceSettings>();

      return _container;
    }
  }
}
