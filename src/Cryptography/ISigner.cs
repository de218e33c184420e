namespace TalviTec.Belvatec.OAuth2.Cryptography {
    /// <summary>
    /// Signer of the JWT assertion, implemented by the library's caller.
    /// </summary>
    public interface ISigner {
        /// <value>
        /// Getting JWS algorithm name of the header's alg, such as HS256 or RS256.
        /// </value>
        string Algorithm { get; }

        /// <param name="input">Signing input bytes.</param>
        /// <returns>Signature bytes.</returns>
        byte[] Sign(byte[] input);
    }
}
