using System;
using System.Collections.Generic;
using System.Linq;

namespace GALNONIX.Satmon.CoreLib
{
    public static class QueryUtils
    {
        /// <summary>
        /// The parameters as a URL query string without the leading '?', e.g. "mnemonic=A%20B&amp;title=T".
        /// </summary>
        public static string EncodeParameters(Dictionary<string, string> parameters)
        {
            return string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }
}
