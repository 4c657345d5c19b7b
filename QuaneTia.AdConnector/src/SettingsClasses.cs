/*
 * Defines the per-account settings classes used as type arguments of the settings groups:
 * account-name settings with a domain list and a sync-all flag, and USS-account settings whose
 * default carries a token. Each class passes a path to its base, which keeps it in _path. The
 * property accessors combine that path with a fixed registry root and read or write the registry
 * on every access, with no caching. Default classes pass an empty path, while specific classes
 * take theirs from the constructor, and each property registers its metadata in the constructor.
 */
using System.Security;
using QuaneTia.CommonUtils.Pattern;
using QuaneTia.CommonUtils.RegistryUtils;

namespace QuaneTia.AdConnector
{
    interface IAccountNameBaseGroupSettings
    {
    }

    internal interface IAccountNameDefaultGroupSettings : IAccountNameBaseGroupSettings
    {
    }

    internal interface IAccountNameSpecificGroupSettings : IAccountNameBaseGroupSettings
    {
        string[] Domains { get; set; }
        bool SyncAllDomains { get; set; }
    }

    /// <summary>
    /// Base that only stores the subkey path; T is the interface whose members the metadata
    /// expressions in derived constructors name.
    /// </summary>
    abstract class AccountNameBaseGroupSettings<T> : SettingsCategory<T>, IAccountNameBaseGroupSettings
    {
        protected string _path;

        protected AccountNameBaseGroupSettings(string path)
        {
            _path = path;
        }
    }

    internal class AccountNameDefaultGroupSettings : AccountNameBaseGroupSettings<IAccountNameDefaultGroupSettings>, IAccountNameDefaultGroupSettings
    {
        /// <summary>
        /// Passes an empty path and declares no settings of its own.
        /// </summary>
        public AccountNameDefaultGroupSettings()
            : base("")
        { }
    }

    internal class AccountNameSpecificGroupSettings : AccountNameBaseGroupSettings<IAccountNameSpecificGroupSettings>, IAccountNameSpecificGroupSettings
    {
        public AccountNameSpecificGroupSettings(string path)
            : base(path)
        {
            // Domains gets no default in its metadata, while SyncAllDomains defaults to true.
            SetPropertyMetadata(x => x.Domains, new SettingMetadata<string[]>("", ""));
            SetPropertyMetadata(x => x.SyncAllDomains, new SettingMetadata<bool>("", "", true));
        }

        public string[] Domains
        {
            // Each get and set combines the UssAccounts root with this instance's path and
            // accesses the multi-string value Domains there.
            get { return SingletonBase<RegistryAccess>.Instance.GetMultiString(SingletonBase<RegistryAccess>.Instance.CombinePath(@"SOFTWARE\QUANETIA\USS\AdConnect\UssAccounts", _path), "Domains"); }
            set { SingletonBase<RegistryAccess>.Instance.SetMultiString(SingletonBase<RegistryAccess>.Instance.CombinePath(@"SOFTWARE\QUANETIA\USS\AdConnect\UssAccounts", _path), "Domains", value); }
        }

        public bool SyncAllDomains
        {
            // The default of true here matches the metadata default set in the constructor.
            get { return SingletonBase<RegistryAccess>.Instance.GetBool(SingletonBase<RegistryAccess>.Instance.CombinePath(@"SOFTWARE\QUANETIA\USS\AdConnect\UssAccounts", _path), "SyncAllDomains", true); }
            set { SingletonBase<RegistryAccess>.Instance.SetBool(SingletonBase<RegistryAccess>.Instance.CombinePath(@"SOFTWARE\QUANETIA\USS\AdConnect\UssAccounts", _path), "SyncAllDomains", value); }
        }
    }



    internal interface IUssAccountBaseGroupSettings
    {
    }

    internal interface IUssAccountDefaultGroupSettings : IUssAccountBaseGroupSettings
    {
        /// <summary>
        /// Token is declared only on the default-group interface; the specific-group interface adds
        /// nothing.
        /// </summary>
        SecureString[] Token { get; set; }
    }

    internal interface IUssAccountSpecificGroupSettings : IUssAccountBaseGroupSettings
    {
    }

    abstract class UssAccountBaseGroupSettings<T> : SettingsCategory<T>, IUssAccountBaseGroupSettings
    {
        protected string _path;

        protected UssAccountBaseGroupSettings(string path)
        {
            _path = path;
        }
    }

    internal class UssAccountDefaultGroupSettings : UssAccountBaseGroupSettings<IUssAccountDefaultGroupSettings>, IUssAccountDefaultGroupSettings
    {
        public UssAccountDefaultGroupSettings()
            : base("")
        {
            SetPropertyMetadata(x => x.Token, new SettingMetadata<SecureString[]>("Crededentials for the user to be used when connecting to USS.", ""));
        }

        public SecureString[] Token
        {
            // Unlike the account-name accessors, the path is combined with the AdConnect key, and
            // UssAccounts is passed as a separate argument ahead of the value name Token.
            get { return SingletonBase<RegistryAccess>.Instance.GetMultiSecureString(SingletonBase<RegistryAccess>.Instance.CombinePath(@"SOFTWARE\QUANETIA\USS\AdConnect", _path), "UssAccounts", "Token"); }
            set { SingletonBase<RegistryAccess>.Instance.SetMultiSecureString(SingletonBase<RegistryAccess>.Instance.CombinePath(@"SOFTWARE\QUANETIA\USS\AdConnect", _path), "UssAccounts", "Token", value); }
        }
    }

    /// <summary>
    /// Adds no settings; it only hands its constructor path to the base.
    /// </summary>
    class UssAccountSpecificGroupSettings : UssAccountBaseGroupSettings<IUssAccountSpecificGroupSettings>, IUssAccountSpecificGroupSettings
    {
        public UssAccountSpecificGroupSettings(string path)
            : base(path)
        { }
    }
}
