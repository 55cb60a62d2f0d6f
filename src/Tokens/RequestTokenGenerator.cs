/*
 * Binds the generic JSON token generator to RequestToken with a fixed four-byte identifier. Its
 * last byte differs from the response generator's, so the two token kinds carry distinct
 * identifiers under one shared key.
 */
using System.Security.Cryptography;
using LoginTC.Util.Security;

namespace LoginTC.ADFS.Tokens {
    public class RequestTokenGenerator : JsonTokenGenerator<RequestToken> {
        private static readonly byte[] identifier = new byte[]
            { 0x01, 0xFF, 0xDA, 0xD0 };

        public RequestTokenGenerator(byte[] key)
            : base(identifier, key) {
        }

        public RequestTokenGenerator(byte[] key, RandomNumberGenerator rng)
            : base(identifier, key, rng) {
        }
    }
}
