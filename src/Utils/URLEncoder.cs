using System;

namespace TalviTec.Belvatec.OAuth2.Utils {
    /// <summary>
    /// Encoding query string paraemters.
    /// </summary>
    public static class URLEncoder {
        /// <param name="value">Query key or value.</param>
        /// <returns>Percent-encoded value.</returns>
        public static string Encode(string value) {
            return Uri.EscapeDataString(value);
        }
    }
}
