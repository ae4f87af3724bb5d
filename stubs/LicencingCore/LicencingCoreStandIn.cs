// STAND-IN: not the maker's licence verifier, which is not served. It always refuses: LicenceCheck
// never answers STATUS_SUCCESS, so no licence file is ever taken as valid and no licence can be read.
using System;

namespace Ulice3.LicencingCore
{
    public enum StatusEnum
    {
        STATUS_SUCCESS,
        STATUS_INVALID_LICENCE
    }

    public class BelsavanLicence
    {
        public class LicenceContent
        {
            public long ExpirationDate;
        }

        public readonly LicenceContent Content;

        public BelsavanLicence(byte[] licence)
        {
            throw new NotSupportedException("The licence verifier stand-in reads no licence.");
        }
    }
}

namespace LicencingCore
{
    public static class LicenceVerifier
    {
        public static Ulice3.LicencingCore.StatusEnum LicenceCheck(byte[] licence, string serverId, string licencePoolId)
        {
            return Ulice3.LicencingCore.StatusEnum.STATUS_INVALID_LICENCE;
        }
    }
}
