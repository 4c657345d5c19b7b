/*
 * Builds a Unity container of Rhino Mocks stubs so WPF screens can be designed without real
 * account storage, dialogs, WCF channels or settings, then installs it through
 * UnityConfig.SetCurrentContainer. MockEnvironment creates each stub and gives it fixed answers:
 * one account, one domain collection, "SUCCESS" from the stubbed connector calls and OK from the
 * six-argument ShowMessageBox. It nests the settings stubs so that ISettings leads both to account
 * domain lists and to USS account defaults. The static fields are overwritten on each call, and
 * code that resolves from UnityConfig.GetCurrentContainer afterwards receives these stubs.
 */
using System.Collections.Generic;
using System.Security;
using System.Windows;
using QuaneTia.AdConnector;
using QuaneTia.Uss.AdConnectorSetupTool.Model;
using QuaneTia.Uss.AdConnectorSetupTool.Services;
using QuaneTia.Uss.ConnectorCommon.Models;
using QuaneTia.Uss.ConnectorCommon.Wcf;
using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
using QuaneTia.Uss.AdConnectorSetupTool.WcfInterface;
using Rhino.Mocks;
using Unity;

namespace QuaneTia.Uss.AdConnectorSetupTool.Unity
{
  internal static class MockedEnvironment
  {
    /// <summary>
    /// Name of the single stub account returned by GetAll.
    /// </summary>
    static string _username = "test1";

    /// <summary>
    /// Turned into a SecureString by ConvertToSecureString when the stub account is built.
    /// </summary>
    static string _password = "qwerty";

    static IUssAccountStorage _ussAccountStorage;

    static IDialogService _ussDialogService;

    static IAdConnectorCommunication _adConnectorCommunication;

    static IAdConnectorCommunication _remoteInterface;

    static ISettings _ussSettings;

    static IWcfWrapperClient _wcfWrapperClient;

    static IUssAccountDomainsSettings _ussAccountDomainsSettings;

    /// <summary>
    /// Appends the characters one by one to a new SecureString. An empty input yields an empty
    /// SecureString, and a null input throws on Length.
    /// </summary>
    static SecureString ConvertToSecureString( string strPassword )
    {
      SecureString secureStr = new SecureString();

      if ( strPassword.Length > 0 )
      {
        foreach ( char t in strPassword.ToCharArray() )
        {
          secureStr.AppendChar(t);
        }
      }
      return secureStr;
    }

    /// <summary>
    /// Инициализирует контейнер Unity поведением, необходимым для проектирования экрана WPF.
    /// </summary>
    public static void MockEnvironment()
    {
      UssAccount ussAccount = new UssAccount
                                {
                                  Name     = _username,
                                  Password = ConvertToSecureString(_password),
                                };

      // GetAll returns this one-element list, so the designer always shows exactly one account.
      var ussAccounts = new List<IUssAccount>
      {
        (IUssAccount) ussAccount
      };

      _ussAccountStorage = MockRepository.GenerateStub<IUssAccountStorage>();

      _ussAccountStorage.Stub( x => x.GetAll() ).Return( ussAccounts );

      // Kept at 1 to agree with the single-element list returned by GetAll.
      _ussAccountStorage.Stub( x => x.Count ).Return( 1 );

      _ussDialogService = MockRepository.GenerateStub<IDialogService>();
      _ussDialogService.Stub( x => x.ShowMessageBox( Arg<Window>.Is.Anything,
                                                     Arg<string>.Is.Anything,
                                                     Arg<string>.Is.Anything,
                                                     Arg<MessageBoxButton>.Is.Anything,
                                                     Arg<MessageBoxImage>.Is.Anything,
                                                     Arg<MessageBoxResult>.Is.Anything ) )
                        .Return( MessageBoxResult.OK );

      // This is the instance registered under the name "WcfAdConnectorCommunication". It is the
      // only connector stub that answers VerifyCredentials.
      _adConnectorCommunication = MockRepository.GenerateStub<IAdConnectorCommunication>();

      string country = "12";
      string name = "accountName";
      // The domain collection is shared by both connector stubs, so both return the same country
      // "12", name and single domain.
      var domains = new[] { new WcfDomain( "53", "OU=testusers, DC=test1,DC=local" ) };

      var wcfDomainCollection = new WcfDomainCollection( country, name, domains );

      _adConnectorCommunication.Stub( x => x.GetDomains( Arg<string>.Is.Anything ) ).Return( wcfDomainCollection );

      _adConnectorCommunication.Stub( x => x.PingApi() ).Return( "SUCCESS" );

      _adConnectorCommunication.Stub( x => x.RefreshDomainSettings() ).Return( "SUCCESS" );

      _adConnectorCommunication.Stub( x => x.VerifyCredentials( Arg<string>.Is.Anything ) ).Return( "SUCCESS" );

      _wcfWrapperClient = MockRepository.GenerateStub<IWcfWrapperClient>();

      // RegisterChannel on the wrapper client returns this second stub. Code that opens a channel
      // therefore gets an object that also answers DeleteAccountInfo.
      _remoteInterface = MockRepository.GenerateStub<IAdConnectorCommunication>();

      _remoteInterface.Stub( x => x.GetDomains( Arg<string>.Is.Anything ) ).Return( wcfDomainCollection );

      _remoteInterface.Stub( x => x.PingApi() ).Return( "SUCCESS" );

      _remoteInterface.Stub( x => x.RefreshDomainSettings() ).Return( "SUCCESS" );

      _remoteInterface.Stub( x => x.DeleteAccountInfo( Arg<string>.Is.Anything, Arg<bool>.Is.Anything, Arg<bool>.Is.Anything, Arg<bool>.Is.Anything ) ).Return( "SUCCESS" );

      // Any address and any binding type return the same stub.
      _wcfWrapperClient.Stub( x => x.RegisterChannel<IAdConnectorCommunication>( Arg<string>.Is.Anything, Arg<WcfBindingType>.Is.Anything ) ).Return( _remoteInterface );

      // IUssAccountDomainsSettings

      ISettingsGroup<IAccountNameDefaultGroupSettings, IAccountNameSpecificGroupSettings, ISettingsCategory<IAccountNameSpecificGroupSettings>, IAccountNameBaseGroupSettings> ussAccountDomains =
        MockRepository.GenerateStub<ISettingsGroup<IAccountNameDefaultGroupSettings, IAccountNameSpecificGroupSettings, ISettingsCategory<IAccountNameSpecificGroupSettings>, IAccountNameBaseGroupSettings>>();

      // The indexer below returns this object for every account name, so each account shows the
      // same two domain DNs. The Domains property is set directly because GenerateStub stubs keep
      // assigned property values.
      IAccountNameSpecificGroupSettings dd = MockRepository.GenerateStub<IAccountNameSpecificGroupSettings>();

      dd.Domains = new[] { "OU=testusers, DC=test1,DC=local", "OU=tests, DC=test2,DC=local" };

      ussAccountDomains.Stub( x => x[ Arg<string>.Is.Anything ] ).Return( dd );

      _ussAccountDomainsSettings = MockRepository.GenerateStub<IUssAccountDomainsSettings>();
      
      _ussAccountDomainsSettings.Stub( x => x.AccountNames ).Return( ussAccountDomains );

      // ISettings

      _ussSettings = MockRepository.GenerateStub<ISettings>();

      _ussSettings.Stub( x => x.UssAccountDomains ).Return( _ussAccountDomainsSettings );

      // IUSSSettings

      IUSSSettings ussSettings = MockRepository.GenerateStub<IUSSSettings>();

      ISettingsGroup<IUssAccountDefaultGroupSettings, IUssAccountSpecificGroupSettings, ISettingsCategory<IUssAccountSpecificGroupSettings>, IUssAccountBaseGroupSettings>
        ussAccounts1 =
          MockRepository
            .GenerateStub
            <ISettingsGroup
              <IUssAccountDefaultGroupSettings, IUssAccountSpecificGroupSettings, ISettingsCategory<IUssAccountSpecificGroupSettings>, IUssAccountBaseGroupSettings>
            >();

      IUssAccountDefaultGroupSettings accountDefaultGroupSettings = MockRepository.GenerateStub<IUssAccountDefaultGroupSettings>();

      ussAccounts1.Stub( x => x.Default ).Return( accountDefaultGroupSettings );

      // An empty array rather than null, so the default account settings report no stored tokens.
      accountDefaultGroupSettings.Token = new SecureString[ 0 ];

      ussSettings.Stub( x => x.UssAccounts ).Return( ussAccounts1 );      

      // Completes the chain ISettings.USS.UssAccounts.Default used to reach the default token
      // settings.
      _ussSettings.Stub( x => x.USS ).Return( ussSettings );

      // Register

      IUnityContainer unityContainer = new UnityContainer();

      // The unnamed registrations are keyed by the interface type of each static field. The
      // connector stub is registered only under the same name that UnityConfig uses.
      // IUssAccountDomainsSettings is not registered itself and is reached only through ISettings.
      unityContainer.RegisterInstance( _ussAccountStorage )
                    .RegisterInstance( _ussDialogService )
                    .RegisterInstance( _wcfWrapperClient )
                    .RegisterInstance
                     ( typeof( IAdConnectorCommunication ),
                       "WcfAdConnectorCommunication",
                       _adConnectorCommunication )
                    .RegisterInstance( _ussSettings );

      // Replaces whatever container UnityConfig held before, including a default one it has
      // already built.
      UnityConfig.SetCurrentContainer( unityContainer );
    }
  }
}
