namespace QuaneTia.CommonUtils.Ad
{
    /// <summary>
    /// Exposes only the connect timing used for ordering.
    /// </summary>
    public interface IDomainControllerInfo
    {
        /// <summary>
        /// The number of ms that were required to connect to the DC 
        /// </summary>
        long ConnectionTime { get; set; }
    }
}
