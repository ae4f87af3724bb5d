namespace Utils
{
    /// <summary>
    /// Licence part of a program's configuration as the server sends it.
    /// </summary>
    public class LicenceInfo
    {
        public int? LicencePoolId;
        public LicenceStatusEnum LicenceStatus;
        public bool HasTemporaryLicence;
        /// <summary>
        /// Expiration of the pool's licence as the server knows it, compared with the local file's.
        /// </summary>
        public long? LicencePoolExpirationTS;
    }
}
