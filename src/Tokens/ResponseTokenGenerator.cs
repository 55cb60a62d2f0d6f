/*
 * Binds the generic JSON token generator to ResponseToken with its own four-byte identifier. Only
 * the last byte differs from the request generator's, and both are built with the same key.
 */
using System.Security.Cryptography;
using LoginTC.Util.Security;

namespace LoginTC.ADFS.Tokens {
    public class ResponseTokenGenerator : JsonTokenGenerator<ResponseToken> {
        private static readonly byte[] identifier = new byte[]
            { 0x01, 0xFF, 0xDA, 0xE0 };

        public ResponseTokenGenerator(byte[] key)
            : base(identifier, key) {
        }

        public ResponseTokenGenerator(byte[] key, RandomNumberGenerator rng)
            : base(identifier, key, rng) {
        }
    }
}
