namespace QuaneTia.CommonUtils.Ad
{
    /// <summary>
    /// ConnectionTime sets the preference order in ChoosePreferableDomainController. Lower values
    /// are preferred.
    /// </summary>
    public interface IDomainControllerData
    {
        string Fqdn { get; set; }

        string DsServerName { get; set; }

        long HighestCommittedUsn { get; set; }

        /// <summary>
        /// The number of ms that were required to connect to the DC 
        /// </summary>
        long ConnectionTime { get; set; }
    }
}
