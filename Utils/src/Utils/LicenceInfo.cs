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

        /// <summary>
        /// The expiration as local time, the timestamp being seconds since 1970-01-01 UTC.
        /// </summary>
        public System.DateTime? ConvertedExpirationDateTime =>
            LicencePoolExpirationTS.HasValue ? System.DateTimeOffset.FromUnixTimeSeconds(LicencePoolExpirationTS.Value).LocalDateTime : (System.DateTime?)null;
    }
}
