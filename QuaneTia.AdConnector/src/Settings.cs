/*
 * Exposes the AD connector's settings, held in the Windows registry under
 * SOFTWARE\QUANETIA\USS\AdConnect, through interfaces that the rest of the connector consumes.
 * InstanceSettings builds one USSSettings and one UssAccountDomainsSettings when it is created.
 * USSSettings reads four interval values from the registry on every get. Its other scalar values
 * are read once in its constructor and then served from fields, so registry edits to those only
 * show up in a new instance. Each property also registers metadata through SetPropertyMetadata
 * that repeats the defaults its read uses, and both account groups are rooted at the same
 * UssAccounts key.
 */
using System;
using System.Security;
using System.Linq.Expressions;
using QuaneTia.CommonUtils.Constants;
using QuaneTia.CommonUtils.Pattern;
using QuaneTia.CommonUtils.RegistryUtils;

namespace QuaneTia.AdConnector
{
    /// <summary>
    /// Read-only view of connector-wide timing, threading, LDAP and token settings plus the
    /// per-account group, implemented by USSSettings.
    /// </summary>
    internal interface IUSSSettings : ISettingsCategory<IUSSSettings>
    {
        TimeSpan UsersSyncInterval { get; }
        TimeSpan DomainsSyncInterval { get; }
        int ErrorSyncIntervalIncreaseRateInPercent { get; }
        TimeSpan MaxErrorSyncInterval { get; }
        int MaxNumberOfSyncThreads { get; }
        bool SyncPushDomains { get; }
        int LDAPPort { get; }
        int LDAPSPort { get; }
        TimeSpan TokenRenewalBuffer { get; }
        TimeSpan LDAPTimeout { get; }
        TimeSpan InitialFullSyncIntervalAfterError { get; }
        /// <summary>
        /// Per-account group whose default member carries the USS Token value.
        /// </summary>
        ISettingsGroup<IUssAccountDefaultGroupSettings, IUssAccountSpecificGroupSettings, ISettingsCategory<IUssAccountSpecificGroupSettings>, IUssAccountBaseGroupSettings> UssAccounts { get; }
    }

    internal interface IUssAccountDomainsSettings : ISettingsCategory<IUssAccountDomainsSettings>
    {
        /// <summary>
        /// Per-account domain settings; this group is built over the same UssAccounts registry key
        /// as IUSSSettings.UssAccounts.
        /// </summary>
        ISettingsGroup<IAccountNameDefaultGroupSettings, IAccountNameSpecificGroupSettings, ISettingsCategory<IAccountNameSpecificGroupSettings>, IAccountNameBaseGroupSettings> AccountNames { get; }
    }

    /// <summary>
    /// Root entry point, with one member per settings category.
    /// </summary>
    internal interface ISettings
    {
        IUSSSettings USS { get; }
        IUssAccountDomainsSettings UssAccountDomains { get; }
    }

    /// <summary>
    /// Mixes two read styles: interval getters query the registry live, and the remaining values
    /// are snapshotted into fields by the constructor.
    /// </summary>
    class USSSettings : SettingsCategory<IUSSSettings>, IUSSSettings
    {
        #region Constructor

        public USSSettings()
        {
            // Builds the per-account group over the UssAccounts subkey, the same key that backs
            // the AccountNames group in UssAccountDomainsSettings.
            _ussAccount = new SettingsGroup<UssAccountDefaultGroupSettings, UssAccountSpecificGroupSettings, UssAccountSpecificGroupSettings,
                                            IUssAccountDefaultGroupSettings, IUssAccountSpecificGroupSettings, IUssAccountBaseGroupSettings, IUssAccountSpecificGroupSettings>(RegistryAccess.Instance, @"SOFTWARE\QUANETIA\USS\AdConnect\UssAccounts");

            // Each metadata default here repeats the default passed in the matching getter below:
            // 15 s, 30 min, 100 and 24 h. A default changed in one place has to be changed in the
            // other, or the metadata and the value actually returned disagree.
            SetPropertyMetadata(x => x.UsersSyncInterval, new SettingMetadata<TimeSpan>("", "", RegistryAccess.Instance.IntToTimeSpan(15, "s")));
            SetPropertyMetadata(x => x.DomainsSyncInterval, new SettingMetadata<TimeSpan>("", "", RegistryAccess.Instance.IntToTimeSpan(30, "m")));
            SetPropertyMetadata(x => x.ErrorSyncIntervalIncreaseRateInPercent, new SettingMetadata<int>("", "", 100, 10, 1000));
            // The 5-minute and 96-hour values are passed both here and in the MaxErrorSyncInterval
            // read, bracketing the 24-hour default.
            SetPropertyMetadata(x => x.MaxErrorSyncInterval, new SettingMetadata<TimeSpan>("", "", RegistryAccess.Instance.IntToTimeSpan(24, "h"), RegistryAccess.Instance.IntToTimeSpan(5, "m"), RegistryAccess.Instance.IntToTimeSpan(96, "h")));

            // From here on, each value is read once and stored in a field, so this instance never
            // sees later registry changes; 1000 is the default passed to the read.
            _maxNumberOfSyncThreads = RegistryAccess.Instance.GetDword(@"SOFTWARE\QUANETIA\USS\AdConnect", "MaxNumberOfSyncThreads", 1000);
            SetPropertyMetadata(x => x.MaxNumberOfSyncThreads, new SettingMetadata<int>("", "", 1000));

            _syncPushDomains = RegistryAccess.Instance.GetBool(@"SOFTWARE\QUANETIA\USS\AdConnect", "SyncPushDomains", true);
            SetPropertyMetadata(x => x.SyncPushDomains, new SettingMetadata<bool>("", "", true));

            // The LDAP and LDAPS port defaults come from AdConstants, and the same constants go
            // into the metadata.
            _ldapPort = RegistryAccess.Instance.GetDword(@"SOFTWARE\QUANETIA\USS\AdConnect", "LDAPPort", AdConstants.LDAP_PORT);
            SetPropertyMetadata(x => x.LDAPPort, new SettingMetadata<int>("", "", AdConstants.LDAP_PORT));

            _ldapsPort = RegistryAccess.Instance.GetDword(@"SOFTWARE\QUANETIA\USS\AdConnect", "LDAPSPort", AdConstants.LDAPS_PORT);
            SetPropertyMetadata(x => x.LDAPSPort, new SettingMetadata<int>("", "", AdConstants.LDAPS_PORT));

            // The default is 40 minutes, passed with "s" as the unit, and the extra 1-second value
            // appears in both this read and the metadata below.
            _tokenRenewalBuffer = RegistryAccess.Instance.GetTimeSpan(@"SOFTWARE\QUANETIA\USS\AdConnect", "TokenRenewalBuffer",
                                                                              RegistryAccess.Instance.IntToTimeSpan(40, "m"),
                                                                              "s",
                                                                              RegistryAccess.Instance.IntToTimeSpan(1, "s"));
            SetPropertyMetadata(x => x.TokenRenewalBuffer, new SettingMetadata<TimeSpan>("", "", RegistryAccess.Instance.IntToTimeSpan(40, "m"), RegistryAccess.Instance.IntToTimeSpan(1, "s")));

            _ldapTimeout = RegistryAccess.Instance.GetTimeSpan(@"SOFTWARE\QUANETIA\USS\AdConnect", "LDAPTimeout",
                                                                             RegistryAccess.Instance.IntToTimeSpan(30, "s"), "s");
            SetPropertyMetadata(x => x.LDAPTimeout, new SettingMetadata<TimeSpan>("", "", RegistryAccess.Instance.IntToTimeSpan(30, "s")));

            // Defaults to 1 minute.
            _initialFullSyncIntervalAfterError = RegistryAccess.Instance.GetTimeSpan(@"SOFTWARE\QUANETIA\USS\AdConnect", "InitialFullSyncIntervalAfterError", RegistryAccess.Instance.IntToTimeSpan(1, "m"), "s");
            SetPropertyMetadata(x => x.InitialFullSyncIntervalAfterError, new SettingMetadata<TimeSpan>("", "", RegistryAccess.Instance.IntToTimeSpan(1, "m")));
        }

        #endregion

        /// <summary>
        /// Unlike the cached properties, this getter performs a registry read on every access, so
        /// an edited value takes effect without building a new instance.
        /// </summary>
        public TimeSpan UsersSyncInterval
        {
            get { return RegistryAccess.Instance.GetTimeSpan(@"SOFTWARE\QUANETIA\USS\AdConnect", "UsersSyncInterval", RegistryAccess.Instance.IntToTimeSpan(15, "s"), "s"); }
        }

        public TimeSpan DomainsSyncInterval
        {
            get { return RegistryAccess.Instance.GetTimeSpan(@"SOFTWARE\QUANETIA\USS\AdConnect", "DomainsSyncInterval", RegistryAccess.Instance.IntToTimeSpan(30, "m"), "s"); }
        }

        public int ErrorSyncIntervalIncreaseRateInPercent
        {
            // The default of 100 and the values 10 and 1000 are the same three numbers given to
            // this property's metadata in the constructor.
            get { return RegistryAccess.Instance.GetDword(@"SOFTWARE\QUANETIA\USS\AdConnect", "ErrorSyncIntervalIncreaseRateInPercent", 100, 10, 1000); }
        }

        public TimeSpan MaxErrorSyncInterval
        {
            get
            {
                // Reads the registry value named MaxErrorSyncIntervalInSeconds, so that is the
                // name that must be set to change this setting.
                return RegistryAccess.Instance.GetTimeSpan(@"SOFTWARE\QUANETIA\USS\AdConnect", "MaxErrorSyncIntervalInSeconds", RegistryAccess.Instance.IntToTimeSpan(24, "h"),
                                                                         "s", RegistryAccess.Instance.IntToTimeSpan(5, "m"),
                                                                         RegistryAccess.Instance.IntToTimeSpan(96, "h"));
            }
        }

        #region Private Fields

        /// <summary>
        /// Set only by the constructor and never written again.
        /// </summary>
        private int _maxNumberOfSyncThreads;
        private bool _syncPushDomains;
        private int _ldapPort;
        private int _ldapsPort;
        private TimeSpan _tokenRenewalBuffer;
        private TimeSpan _ldapTimeout;
        private TimeSpan _initialFullSyncIntervalAfterError;
        private SettingsGroup<UssAccountDefaultGroupSettings, UssAccountSpecificGroupSettings, UssAccountSpecificGroupSettings, IUssAccountDefaultGroupSettings, IUssAccountSpecificGroupSettings, IUssAccountBaseGroupSettings, IUssAccountSpecificGroupSettings> _ussAccount;
        #endregion

        #region Properties

        public int MaxNumberOfSyncThreads { get { return _maxNumberOfSyncThreads; } }

        public bool SyncPushDomains { get { return _syncPushDomains; } }

        public int LDAPPort { get { return _ldapPort; } }

        public int LDAPSPort { get { return _ldapsPort; } }

        public TimeSpan TokenRenewalBuffer { get { return _tokenRenewalBuffer; } }

        public TimeSpan LDAPTimeout { get { return _ldapTimeout; } }

        public TimeSpan InitialFullSyncIntervalAfterError { get { return _initialFullSyncIntervalAfterError; } }

        public ISettingsGroup<IUssAccountDefaultGroupSettings, IUssAccountSpecificGroupSettings, ISettingsCategory<IUssAccountSpecificGroupSettings>, IUssAccountBaseGroupSettings> UssAccounts { get { return _ussAccount; } }
        #endregion
    }


    /// <summary>
    /// Holds only the AccountNames group, which the field initializer creates, so the constructor
    /// has nothing to do.
    /// </summary>
    class UssAccountDomainsSettings : SettingsCategory<IUssAccountDomainsSettings>, IUssAccountDomainsSettings
    {
        public UssAccountDomainsSettings()
        { }

        #region Private Fields

        private SettingsGroup<AccountNameDefaultGroupSettings, AccountNameSpecificGroupSettings, AccountNameSpecificGroupSettings, IAccountNameDefaultGroupSettings, IAccountNameSpecificGroupSettings, IAccountNameBaseGroupSettings, IAccountNameSpecificGroupSettings> _accountName = new SettingsGroup<AccountNameDefaultGroupSettings, AccountNameSpecificGroupSettings, AccountNameSpecificGroupSettings, IAccountNameDefaultGroupSettings, IAccountNameSpecificGroupSettings, IAccountNameBaseGroupSettings, IAccountNameSpecificGroupSettings>(RegistryAccess.Instance, @"SOFTWARE\QUANETIA\USS\AdConnect\UssAccounts");
        #endregion

        public ISettingsGroup<IAccountNameDefaultGroupSettings, IAccountNameSpecificGroupSettings, ISettingsCategory<IAccountNameSpecificGroupSettings>, IAccountNameBaseGroupSettings> AccountNames { get { return _accountName; } }
    }

    /// <summary>
    /// Creating this snapshots the cached USSSettings values from the registry once; they stay
    /// fixed for the life of this object.
    /// </summary>
    internal class InstanceSettings : ISettings
    {
        public InstanceSettings()
        {
            _uss = new USSSettings();
            _ussAccountDomains = new UssAccountDomainsSettings();
        }

        #region Private Fields

        /// <summary>
        /// Stored as interfaces so callers only get the read-only views.
        /// </summary>
        private IUSSSettings _uss;
        private IUssAccountDomainsSettings _ussAccountDomains;
        #endregion

        public IUSSSettings USS { get { return _uss; } }

        public IUssAccountDomainsSettings UssAccountDomains { get { return _ussAccountDomains; } }
    }
}
