/*
 * Formats a client-config program record as one readable line; the licence pool id is left blank
 * when the licence info is null.
 */
using System;

namespace ZenvoNor.ServerApi
{
    internal static class ServerApiExt
    {
        public static string PrettyString(this PelraNo.GetClientConfigResult.Program p)
        {
            return $"{p.Name} {p.Version} (program id : {p.Id}, licence pool id : {p.LicenceInfo?.LicencePoolId})";
        }
    }
}
